using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Reads today's calendar with the current credentials (renewing the token if it is about
        /// to expire) and, when that works, saves the timeline. Blocks, since the wizard waits for
        /// the answer.
        /// </summary>
        private bool TestConnectionAndSaveTimeline()
        {
            try
            {
                // Runs on the thread pool: a sign-in inside would resume on the calling thread, which
                // this call blocks.
                Task.Run(() => _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date)).GetAwaiter().GetResult();
                IsAuthSuccess = true;
            }
            catch (Exception exception)
            {
                Error = exception;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(exception);
                return false;
            }

            SaveTimeline();
            return true;
        }

        /// <summary>
        /// Gives a new timeline, or the edited one, the page's title, interval and colour and the
        /// current token, and hands it to the wizard's state.
        /// </summary>
        private void SaveTimeline()
        {
            ExchangeCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Exchange calendar"] : Title;
            // The interval is edited as whole seconds; CanMoveToNextPage has made it a number.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            timeline.Color = GetTimelineColor();

            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(t => (int)t).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
        }
    }
}
