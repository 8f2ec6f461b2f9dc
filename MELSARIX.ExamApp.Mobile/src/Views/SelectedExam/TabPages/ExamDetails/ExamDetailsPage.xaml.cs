/*
 * Builds in code the row template for the attendee list and attaches it when the page is
 * constructed. Each row shows the attendee's full name and date of birth, an edit icon and two
 * presence-state buttons. Style triggers decide which of these controls are visible. Text,
 * converters and the row's own flags bind to the list item. Commands and the read-only flag are
 * read from the page's binding context through PageRoot. Styles and converters come from
 * GetStaticResource, which looks in the page's resources before the application's.
 */
using MELSARIX.ExamApp.Mobile.Converters;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.ExamDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExamDetailsPage : ContentPage
    {
        public ExamDetailsPage()
        {
            InitializeComponent();
            // AttendeeList and PageRoot are set up by InitializeComponent, so the template has to
            // be attached afterwards. The template's resource lookups run only later, when rows
            // are created.
            BindableLayout.SetItemTemplate(AttendeeList, LoadDataTemplate());
        }

        /// <summary>
        /// Load data template
        /// </summary>
        /// <returns>Return data template</returns>
        private DataTemplate LoadDataTemplate()
        {
            // The factory runs once for every row the bindable layout creates. Each row therefore
            // gets its own controls, bindings, triggers and styles, and the resource lookups
            // happen at that point.
            return new DataTemplate(() =>
            {
                var mainStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(16),
                };

                var mainVerticalStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.Center,
                };

                // Attendee full name label 
                var attendeeFullNameLabel = new Label
                {
                    Style = (Style)GetStaticResource("ListItemTitleLabel"),
                    LineBreakMode = LineBreakMode.CharacterWrap,
                    Margin = new Thickness(0, 0, 0, -5),
                };

                // The binding takes the whole Attendee object rather than one of its properties,
                // so the converter builds the displayed name from the attendee. The cast throws if
                // the resource under this key is not an IValueConverter.
                attendeeFullNameLabel.SetBinding(Label.TextProperty, new Binding("Attendee", converter: (IValueConverter)GetStaticResource("AttendeeToFullNameConverter")));

                mainVerticalStackLayout.Children.Add(attendeeFullNameLabel);

                // Date of birth label
                var dateOfBirthLabel = new Label
                {
                    Padding = new Thickness(0),
                };

                // The DateOnly converter parameter tells the shared DateTimeConverter which format
                // to produce for the date of birth.
                dateOfBirthLabel.SetBinding(Label.TextProperty, new Binding("Attendee.DateOfBirth", converter: (IValueConverter)GetStaticResource("DateTimeConverter"), converterParameter: DateTimeFormat.DateOnly));

                mainVerticalStackLayout.Children.Add(dateOfBirthLabel);

                mainStackLayout.Children.Add(mainVerticalStackLayout);

                var editStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                };

                // Edit button
                var editAttendeeButton = new ImageButton
                {
                    Source = "ic_edit.png",
                    WidthRequest = 20,
                    BackgroundColor = Color.Transparent,
                    Margin = new Thickness(8, 0, 8, 0),
                };

                // The command lives on the page's binding context, not on the row item, so the
                // binding uses PageRoot as its source. The parameter is bound per row to that
                // row's Attendee.
                editAttendeeButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.OnEditAttendee", source: PageRoot));
                editAttendeeButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("Attendee"));

                // Both conditions must hold for the trigger to apply. For example, if IsReadOnly
                // is False but Attendee.IsConfirmed is True, the trigger stays inactive and the
                // style's default setter keeps the button hidden.
                var editAttendeeButtonTrigger = new MultiTrigger(typeof(ImageButton));
                // BindingCondition values are compared with the bound value, and here they are
                // written as the strings "True" and "False".
                editAttendeeButtonTrigger.Conditions.Add(new BindingCondition
                {
                    Binding = new Binding("BindingContext.IsReadOnly", source: PageRoot),
                    Value = "False",
                });

                editAttendeeButtonTrigger.Conditions.Add(new BindingCondition
                {
                    Binding = new Binding("Attendee.IsConfirmed"),
                    Value = "False",
                });

                editAttendeeButtonTrigger.Setters.Add(new Setter
                {
                    Property = VisualElement.IsVisibleProperty,

                    // Have to convert string to boolean, do not know why
                    Value = new VisualElement.VisibilityConverter().ConvertFromInvariantString("True"),
                });

                // The style's own setter hides the button by default, and the trigger overrides it
                // only while all of its conditions are met. This style is built here and is not
                // based on a shared resource.
                editAttendeeButton.Style = new Style(typeof(ImageButton)) 
                {
                    Triggers =
                    {
                        editAttendeeButtonTrigger,
                    },

                    Setters =
                    {
                        new Setter
                        {
                            // The hidden default means the edit icon shows only in an editable
                            // page for an unconfirmed attendee.
                            Property = VisualElement.IsVisibleProperty,

                            // Have to convert string to boolean, do not know why
                            Value = new VisualElement.VisibilityConverter().ConvertFromInvariantString("False"),
                        },
                    },
                };

                // Open presence state button
                var openPresenceStateButton = new Button 
                {
                    Text = AppResources.PresenceStateOpen,
                };

                openPresenceStateButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.OnOpenPresenceState", source: PageRoot));
                // The command parameter is the whole row item ("."), unlike the edit button, which
                // passes only its Attendee.
                openPresenceStateButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

                openPresenceStateButton.Style = new Style(typeof(Button))
                {
                    BasedOn = (Style)GetStaticResource("OutlineButton"),
                    Triggers =
                    {
                      new MultiTrigger(typeof(Button))
                      {
                          // The open button appears only when the page is editable and the row's
                          // IsPresent is False.
                          Conditions =
                          {
                              new BindingCondition{ Binding = new Binding("BindingContext.IsReadOnly", source: PageRoot), Value = "False" },
                              new BindingCondition{ Binding = new Binding("IsPresent"), Value = "False" },
                          },

                          Setters =
                          {
                              new Setter
                              {
                                  // While the trigger is active, this setter takes precedence over
                                  // the hidden default below.
                                  Property = VisualElement.IsVisibleProperty,

                                  // Have to convert string to boolean, do not know why
                                  Value = new VisualElement.VisibilityConverter().ConvertFromInvariantString("True"),
                              },
                          },
                      },
                    },

                    Setters =
                    {
                       new Setter
                       {
                           // This default applies whenever the page is read-only or IsPresent is
                           // True.
                           Property = VisualElement.IsVisibleProperty,

                           // Have to convert string to boolean, do not know why
                           Value = new VisualElement.VisibilityConverter().ConvertFromInvariantString("False"),
                       },
                    },
                };

                // No show presence state button
                var noShowPresenceStateButton = new Button
                {
                    Text = AppResources.PresenceStateNoShow,
                };

                // Like the open button, the no-show command comes from the page's binding context
                // and gets the whole row item as its parameter.
                noShowPresenceStateButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.OnNoShowPresenceState", source: PageRoot));
                noShowPresenceStateButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

                noShowPresenceStateButton.Style = new Style(typeof(Button))
                {
                    BasedOn = (Style)GetStaticResource("OutlineButton"),
                    Triggers =
                    {
                      new MultiTrigger(typeof(Button))
                      {
                          // This is the mirror image of the open button's conditions: IsPresent
                          // must be True. For any IsPresent value at most one of the two presence
                          // buttons is visible, and neither shows while IsReadOnly is True.
                          Conditions =
                          {
                              new BindingCondition{ Binding = new Binding("BindingContext.IsReadOnly", source: PageRoot), Value = "False" },
                              new BindingCondition{ Binding = new Binding("IsPresent"), Value = "True" },
                          },

                          Setters =
                          {
                              new Setter
                              {
                                  // The no-show button is shown while the row is marked present in
                                  // an editable page.
                                  Property = VisualElement.IsVisibleProperty,

                                  // Have to convert string to boolean, do not know why
                                  Value = new VisualElement.VisibilityConverter().ConvertFromInvariantString("True"),
                              },
                          },
                      },
                    },

                    Setters =
                    {
                       new Setter
                       {
                           // The button stays hidden in read-only mode or when IsPresent is False.
                           Property = VisualElement.IsVisibleProperty,

                           // Have to convert string to boolean, do not know why
                           Value = new VisualElement.VisibilityConverter().ConvertFromInvariantString("False"),
                       },
                    },
                };

                // Children are added in display order: edit, then no-show, then open. They sit
                // inside a layout that expands to push them to the row's end.
                editStackLayout.Children.Add(editAttendeeButton);
                editStackLayout.Children.Add(noShowPresenceStateButton);
                editStackLayout.Children.Add(openPresenceStateButton);
                mainStackLayout.Children.Add(editStackLayout);

                return mainStackLayout;
            });
        }

        /// <summary>
        /// Get a resource from the page or the application resources
        /// </summary>
        /// <param name="key">Resource key</param>
        /// <returns>Return the resource</returns>
        private object GetStaticResource(string key)
        {
            // A key found in the page's own resources takes precedence over one with the same key
            // at application level. The null check covers a page whose Resources dictionary was
            // never created.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            // This falls back to the application-wide dictionary. The caller casts the returned
            // object to the type it expects.
            return Application.Current.Resources[key];
        }
    }
}
