/*
 * Runs the single wizard page that adds or edits an Exchange calendar timeline, holding the title,
 * update interval and connection state the view binds to. The constructor sets defaults and the
 * test command. OnViewLoaded copies an edited timeline's values into the page and the credentials
 * object, then tests the connection at once. CanMoveToNextPage repairs a bad interval and lets the
 * wizard finish only when the save step succeeds.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;

        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Set to true only when an existing timeline is edited, and TestConnection passes its
        /// negation to the token refresh, so a new timeline refreshes with true and an edited one
        /// with false.
        /// </summary>
        private bool _isBasicAuth;

        private DelegateCommand _testConnectionCommand;
        /// <summary>
        /// Tests the connection to the calendar
        /// </summary>
        public DelegateCommand TestConnectionCommand
        {
            get => _testConnectionCommand;
            set => _testConnectionCommand = value;
        }

        /// <summary>
        /// Update interval in seconds, held as text so the view can bind free input; it is checked
        /// as an int only in CanMoveToNextPage.
        /// </summary>
        private string _updateInterval;
        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value) return;
                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string _title;
        /// <summary>
        /// Title
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool _isConnectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => _isConnectionStatusVisible;
            set { if (_isConnectionStatusVisible == value) return; _isConnectionStatusVisible = value; OnPropertyChanged("ConnectionStatusVisible"); }

        }

        private bool _isAuthSuccess;
        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set { if (_isAuthSuccess == value) return; _isAuthSuccess = value; OnPropertyChanged("IsAuthSuccess"); }

        }

        /// <summary>
        /// Cleared at the start of each test, so the view shows only the latest failure.
        /// </summary>
        private Exception _error;
        public Exception Error
        {
            get => _error;
            set { if (_error == value) return; _error = value; OnPropertyChanged(nameof(Error)); }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService,
            IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;
            _iIpe = iIpe;
            _globalAppSettings = globalAppSettings;

            Name = Translation.Current["Exchange calendar"];
            Title = Translation.Current["Exchange calendar"];
            UpdateInterval = "60";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;

            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // With no edited timeline, the constructor defaults stay and no test runs until the
            // user starts one.
            if (State.EditedTimeline != null)
            {
                this.Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["Exchange calendar"];

                // Assumes the edited timeline is an ExchangeCalendarTimeline; any other type makes
                // this cast throw.
                ExchangeCalendarTimeline timelineConfiguration = (ExchangeCalendarTimeline)State.EditedTimeline;

                // The interval is loaded only when a token is stored, otherwise it stays "60".
                // TotalSeconds is a double, so 90 seconds gives "90" but 90.5 gives "90.5", which
                // the int check later replaces with "60".
                if (timelineConfiguration.AccessToken != null)
                {
                    this.UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                    _credentials.SetGlobalCredentialsFromTimelineOptions(timelineConfiguration);
                }

                _isBasicAuth = true;
                TestConnection();
            }
        }

        /// <summary>
        /// async void so it can serve as the command handler; exceptions from the refresh or the
        /// fetch are caught below and do not escape.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;

            try
            {
                await _authentication.RefreshTokenSilentlyAsync(!_isBasicAuth).ConfigureAwait(false);

                // Fetching today's items proves the token works against the calendar; the returned
                // items are discarded.
                await _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);

                IsAuthSuccess = true;
            }
            catch (Exception exception)
            {
                Error = exception;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(exception);
                ConnectionStatusVisible = true;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Dispatcher.Invoke runs the check on the UI thread so property changes reach the
            // bound view there; Task.Run only wraps it into the Task the wizard awaits.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-integer input such as "abc" or "1.5" is reset to "60" rather than
                // blocking the move.
                if (String.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int value))
                {
                    UpdateInterval = "60";
                }

                // Test Connection Before Move
                if (TestConnectionAndSaveTimeline())
                {
                    return true;
                }

                ConnectionStatusVisible = true;
                return false;
            }));
        }

        /// <summary>
        /// Returns the edited timeline's stored color, or a fixed RGB(20, 45, 160) color for a new
        /// one.
        /// </summary>
        private int GetTimelineColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }
            else
            {
                return ColorHelper.RgbValuesToColor(20, 45, 160);
            }
        }

        /// <summary>
        /// No following page, so together with IsLastPage the wizard finishes here.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
