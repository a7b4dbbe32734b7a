/*
 * Drives a single wizard page that either creates a new Google Calendar timeline or edits an
 * existing one. For a new timeline the user runs the authorize command, which requests credentials
 * under a per-instance key and then loads the calendar list. For an edited timeline the list is
 * loaded when the view loads, using the timeline's stored key, and its saved calendars are
 * pre-checked. Moving past the page builds or updates the timeline from the title and the checked
 * calendars and hands it to the wizard state.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// Generated once per view model; the same key is passed to the credential request and the
        /// calendar list call, and is assigned to a newly created timeline.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        private UserCredential googleCalendarCredentials;
        /// <summary>
        /// Non-null only while an authorization is in progress; OnCancel checks it to decide
        /// whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        private DelegateCommand authorizeCommand;

        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
        }

        private string title;

        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        private bool connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible != value)
                {
                    connectionStatusVisible = value;
                    OnPropertyChanged(nameof(ConnectionStatusVisible));
                    // ConnectionSuccessful has no setter of its own, so its change is announced
                    // together with this property.
                    OnPropertyChanged(nameof(ConnectionSuccessful));
                }
            }
        }

        private Exception error;

        public Exception Error
        {
            get { return error; }
            set
            {
                if (error != value)
                {
                    error = value;
                    // The error dialog is shown only when a different value is assigned, so
                    // assigning the same exception instance again does not show it twice.
                    ViewHelper.ShowError(WindowHost, error);
                    OnPropertyChanged(nameof(Error));
                }
            }
        }

        private GoogleCalendarListItem[] calendarList;

        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList != value)
                {
                    calendarList = value;
                    OnPropertyChanged(nameof(CalendarList));
                }
            }
        }

        private bool calendarListVisible;

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible != value)
                {
                    calendarListVisible = value;
                    OnPropertyChanged(nameof(CalendarListVisible));
                }
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // Editing an existing timeline counts as connected without credentials, because
                // that timeline already carries its key; any recorded error makes this false.
                return (State.EditedTimeline != null || googleCalendarCredentials != null) && Error == null;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current[Localization.TimelineTypeName];
            Title = Translation.Current[Localization.TimelineTypeName];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        /// <summary>
        /// Async void cannot pass exceptions to the caller, so failures from loading the list are
        /// routed to Error here.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            try
            {
                base.OnViewLoaded(isReloaded);
                if (State.EditedTimeline != null)
                {
                    Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Localization.TimelineTypeName] : State.EditedTimeline.DisplayName;
                    await LoadCalendarList();
                }
                // Authorization is offered only for new timelines; an edited timeline keeps
                // working with its existing key.
                AuthorizeCommand.CanExecute = State.EditedTimeline == null;
            }
            catch (Exception exception)
            {
                Error = exception;
            }
        }

        private async void OnAuthorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cancellationTokenSource = new CancellationTokenSource();
                try
                {
                    // A cancellation ends quietly with no error, while any other failure drops the
                    // credentials so ConnectionSuccessful becomes false.
                    await ConnectToGoogle(cancellationTokenSource.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    googleCalendarCredentials = null;
                    Error = e;
                }
                finally
                {
                    if (cancellationTokenSource != null)
                    {
                        ShowCancelButton = false;
                        IsRefreshing = false;
                        // Clearing the source turns OnCancel into a no-op once the request has
                        // finished.
                        cancellationTokenSource = null;
                    }
                }
                try
                {
                    // The list is loaded even after a cancelled or failed authorization; its own
                    // failure is reported separately.
                    await LoadCalendarList();
                }
                catch (Exception e)
                {
                    Error = e;
                }
                // Credentials may have changed without ConnectionStatusVisible changing, whose
                // setter raises this notification only on a change.
                OnPropertyChanged(nameof(ConnectionSuccessful));
                ConnectionStatusVisible = true;
            }
            catch (Exception e)
            {
                Error = e;
            }
        }

        private async Task LoadCalendarList()
        {
            // Assumes the edited timeline is a GoogleCalendarTimeline; any other type makes the
            // cast throw.
            GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            if (googleCalendarTimeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(googleCalendarTimeline.TimelineKey);

                if (googleCalendarTimeline.CalendarsToShow != null)
                {
                    // Only sets checks, never clears them; for example, with saved ids a and c and
                    // a list of a, b, c, items a and c end up checked and b keeps its loaded
                    // state.
                    EnumerableHelper.Each(CalendarList, (calendar) =>
                    {
                        if (googleCalendarTimeline.CalendarsToShow.Contains(calendar.Id))
                            calendar.IsChecked = true;
                    });
                }
            }
            CalendarListVisible = true;
        }

        private async Task<bool> ConnectToGoogle(CancellationToken cancellationToken)
        {
            googleCalendarCredentials = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
            // The field is assigned whether or not credentials came back, so a null result also
            // clears earlier credentials.
            return googleCalendarCredentials != null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The inner check reads and writes bound properties and the wizard state, so a pool
            // task runs it synchronously on the UI dispatcher and returns its result.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(CanMoveToNextPageInner));
        }

        private bool CanMoveToNextPageInner()
        {
            // Hidden before validating; it is shown again only when no calendar is selected.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline googleCalendarTimeline;
            if (State.EditedTimeline == null)
            {
                if (googleCalendarCredentials == null)
                    return false;
                googleCalendarTimeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarLoaderPlugin.TimelineTypeName, GoogleCalendarLoaderPlugin.TimelineTypeName);
                googleCalendarTimeline.SourceAddress = "";
                googleCalendarTimeline.SourceTypeName = GoogleCalendarLoaderPlugin.TimelineTypeName;
                googleCalendarTimeline.TimelineKey = timelineKey;
            }
            else
            {
                googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }
            // An empty title falls back to the localized new-timeline name rather than the type
            // name.
            googleCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[Localization.NewTimelineName];
            // Set on every save, so an edited timeline's interval is overwritten with three
            // minutes.
            googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(3.0);
            // CalendarList is null if it was never loaded, and then no calendar is selected.
            GoogleCalendarListItem[] selectedCalendars = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(calendar => calendar.IsChecked).ToArray();
            // Requiring at least one calendar also covers a list that was never loaded or came
            // back empty.
            if (!selectedCalendars.Any())
            {
                Error = new ArgumentException(Localization.ErrorNoCalendarsSelected);
                ConnectionStatusVisible = true;
                return false;
            }
            googleCalendarTimeline.CalendarsToShow = selectedCalendars.Select(calendar => calendar.Id).ToArray();

            // Only a timeline that did not exist before is added; one that is being edited is
            // updated in place.
            if (State.EditedTimeline == null)
                State.AddTimeline(googleCalendarTimeline);
            else
                State.UpdateTimeline(googleCalendarTimeline);
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // The page is the only and final one, so there is no next page.
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // Acts only during authorization: it signals the token passed to the credential
            // request and asks the host to close with Cancel.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
