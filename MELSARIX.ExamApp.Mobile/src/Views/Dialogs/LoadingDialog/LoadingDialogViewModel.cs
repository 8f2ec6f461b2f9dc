/*
 * Shows a loading dialog whose text and closing are driven by Prism aggregated events.
 * Message-change events update the bindable Message. The exam-finished event raises RequestClose
 * so the dialog host closes the dialog. Subscriptions are made in the constructor, before the
 * dialog opens.
 */
using System;
using MELSARIX.ExamApp.Mobile.Events;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Microsoft.Extensions.Logging;

namespace MELSARIX.ExamApp.Mobile.Views.Dialogs.LoadingDialog
{
    public class LoadingDialogViewModel : ViewModelBase, IDialogAware
    {
        private string message;

        public LoadingDialogViewModel(ILogger logger,
            INavigationService navigationService,
            IEventAggregator eventAggregator) : base(logger,
                                                     navigationService)
        {
            // No ThreadOption is given, so handlers run on the publishing thread.
            eventAggregator.GetEvent<LoadingDialogMessageChangeEvent>().Subscribe(ChangeMessage);
            eventAggregator.GetEvent<FinishExamCompletedEvent>().Subscribe(CloseDialog);
        }

        public event Action<IDialogParameters> RequestClose;
        
        public bool CanCloseDialog()
        {
            // Closing is never refused, so a close requested by CloseDialog always goes through.
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            
        }

        public string Message
        {
            get => message;
            // SetProperty raises the change notification only when the value actually differs.
            set => SetProperty(ref message, value);
        }

        private void ChangeMessage(string changedMessage)
        {
            Message = changedMessage;
        }

        private void CloseDialog()
        {
            // Null means no dialog result parameters. The null-conditional skips the call when
            // nothing has subscribed to RequestClose.
            RequestClose?.Invoke(null);
        }
    }
}
