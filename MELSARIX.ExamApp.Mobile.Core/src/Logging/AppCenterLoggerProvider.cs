/*
 * Creates one logger per category, named by the category's last dot-separated segment, so
 * "A.B.Service" gives "Service"; Dispose does nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace MELSARIX.ExamApp.Mobile.Core.Logging
{
    public class AppCenterLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new AppCenterLogger(categoryName.Split(new char[] { '.' }).Last());
        }

        public void Dispose()
        {
        }
    }
}
