/*
 * Extends the Xamarin.Forms slider with two bindable commands that run when a drag starts and when
 * it ends. The constructor subscribes the slider to its own drag events. Each handler then
 * executes the matching command, passing the slider's BindingContext as the parameter rather than
 * its current Value.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Views
{
    class CustomSlider : Slider
    {
        /// <summary>
        /// Defaults to null, so dragging has no effect until a command is bound.
        /// </summary>
        public static readonly BindableProperty SlideStartCommandProperty =
            BindableProperty.Create(nameof(SlideStartCommand), typeof(ICommand), typeof(CustomSlider), default(ICommand));

        public static readonly BindableProperty SlideCompleteCommandProperty =
            BindableProperty.Create(nameof(SlideCompleteCommand), typeof(ICommand), typeof(CustomSlider), default(ICommand));


        public ICommand SlideStartCommand
        {
            get
            {
                return (ICommand)GetValue(SlideStartCommandProperty);
            }

            set
            {
                SetValue(SlideStartCommandProperty, value);
            }
        }

        public ICommand SlideCompleteCommand
        {
            get
            {
                return (ICommand)GetValue(SlideCompleteCommandProperty);
            }

            set
            {
                SetValue(SlideCompleteCommandProperty, value);
            }
        }


        public CustomSlider()
        {
            this.DragStarted += CustomSlider_DragStarted;
            this.DragCompleted += CustomSlider_DragCompleted;
        }

        private void CustomSlider_DragStarted(object sender, EventArgs e)
        {
            // Senders that are not a CustomSlider are ignored.
            CustomSlider theSlider = sender as CustomSlider;
            if (theSlider == null)
            {
                return;
            }

            // CanExecute is not consulted. A slider inside a list item passes that item as the
            // command parameter.
            theSlider.SlideStartCommand?.Execute(theSlider.BindingContext);
        }

        private void CustomSlider_DragCompleted(object sender, EventArgs e)
        {
            CustomSlider theSlider = sender as CustomSlider;
            if (theSlider == null)
            {
                return;
            }

            // Reading Value here gives the position where the user released the slider.
            theSlider.SlideCompleteCommand?.Execute(theSlider.BindingContext);
        }
    }
}
