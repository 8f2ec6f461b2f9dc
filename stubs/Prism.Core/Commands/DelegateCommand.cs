// Stand-in for Prism.Core's DelegateCommand (Prism is not served): an ICommand over delegates.
using System;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        // CanExecuteChanged is raised on the context the command was made on (the UI thread).
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (context != null && context != SynchronizationContext.Current)
            {
                context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            }
            else
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        void ICommand.Execute(object parameter) => Execute(parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public void Execute() => execute();

        public bool CanExecute() => canExecute?.Invoke() ?? true;

        protected override bool CanExecute(object parameter) => CanExecute();

        protected override void Execute(object parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> execute;

        /// <summary>
        /// T may be any type here, and a null parameter becomes default(T); Prism's
        /// DelegateCommand&lt;T&gt; constructor throws when T is a non-nullable value type.
        /// </summary>
        public DelegateCommand(Action<T> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public void Execute(T parameter) => execute(parameter);

        /// <summary>
        /// Always enabled: this stub takes no canExecute delegate, unlike Prism's, which accepts
        /// one.
        /// </summary>
        protected override bool CanExecute(object parameter) => true;

        protected override void Execute(object parameter) => Execute(parameter == null ? default : (T)parameter);
    }
}
