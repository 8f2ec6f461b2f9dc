/*
 * Exposes one shared instance of a disposable whose Dispose does nothing; the private constructor
 * stops other instances being made.
 */
using System;

namespace MELSARIX.ExamApp.Mobile.Core.Logging
{
    public class DefaultScope : IDisposable
    {
        public static DefaultScope Instance { get; } = new DefaultScope();

        private DefaultScope()
        {
        }

        public void Dispose()
        {
        }
    }
}
