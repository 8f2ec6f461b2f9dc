// Stand-in for Unity.Microsoft.Logging (not served): a Unity container extension that gives
// constructors asking for ILogger a logger from the factory, named after the type being built.
using Microsoft.Extensions.Logging;
using Unity.Builder;
using Unity.Extension;
using Unity.Strategies;

namespace Unity.Microsoft.Logging
{
    public class LoggingExtension : UnityContainerExtension
    {
        private readonly ILoggerFactory loggerFactory;

        public LoggingExtension(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        protected override void Initialize()
        {
            Container.RegisterInstance(loggerFactory);
            Context.Strategies.Add(new LoggerStrategy(loggerFactory), UnityBuildStage.TypeMapping);
        }

        private sealed class LoggerStrategy : BuilderStrategy
        {
            private readonly ILoggerFactory loggerFactory;

            public LoggerStrategy(ILoggerFactory loggerFactory)
            {
                this.loggerFactory = loggerFactory;
            }

            public override void PreBuildUp(ref BuilderContext context)
            {
                // Only ILogger itself is matched, so ILogger<T> gets nothing from this strategy,
                // unlike Unity.Microsoft.Logging, which also supplies ILogger<T>.
                if (context.Type == typeof(ILogger))
                {
                    context.Existing = loggerFactory.CreateLogger(context.DeclaringType?.FullName ?? "App");
                    context.BuildComplete = true;
                }
            }
        }
    }
}
