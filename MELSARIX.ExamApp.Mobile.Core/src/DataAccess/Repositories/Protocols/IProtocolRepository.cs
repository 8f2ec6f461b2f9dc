/*
 * Contract for writing protocol entries, either ready-made ones or error entries built from an
 * exam id and a message.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Protocols
{
    public interface IProtocolRepository
    {
        Task<bool> AddProtocolEntry(Protocol protocolEntry);

        Task<bool> CreateAndAddProtocolOnError(string examId, string errorMessage, string userPrincipalName, string fileName = null);
    }
}
