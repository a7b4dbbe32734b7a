/*
 * Fetches events from the Google Calendar service for a set of calendar ids and turns them into
 * day-view activities. Each returned calendar becomes one group carrying its id, colour and title.
 * Its events that pass the date filter become activities in that group, built through the caller's
 * factories. All-day events are stretched over the whole requested range, while timed events are
 * clipped to it.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using JetBrains.Annotations;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [UsedImplicitly]
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService gcalService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            gcalService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // This blocks on the service task's Result, so a failed fetch surfaces here as an
            // AggregateException. The lazy SelectMany and Select run only when ToArray enumerates
            // them.
            return gcalService.GetCalendarEvents(timelineKey, from, to, calendarIds)
                .Result.SelectMany(calendar =>
                {
                    // The day start shift is read from a settings snapshot once per calendar and
                    // is used by the filter below.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();

                    var group = createGroup();
                    group.SourceId = calendar.Id;
                    group.Color = calendar.Color;
                    group.DisplayName = calendar.Title;
                    group.DisplayKey = group.DisplayName;

                    // An all-day event is kept when its dates cover from's day; a timed event must
                    // start after the shifted start of from's day and end before the shifted start
                    // of to's day.
                    return calendar.CalendarEvents
                        .Where(a => a.IsAllDay ? a.StartTime <= from.AsStartDate(dayStartShift) && a.EndTime >= to.AsStartDate(dayStartShift) : DateTimeHelper.FromUnshiftedDateTime(a.StartTime) > from.AsStartDate(dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(a.EndTime) < to.AsStartDate(dayStartShift))
                        .Select(a =>
                        {
                            var activity = createActivity();
                            activity.SourceId = a.Id;
                            // For example, summary Standup with location Room 4 gives "Standup -
                            // Room 4"; a null or empty location leaves just the summary.
                            activity.DisplayName = a.Summary + (!String.IsNullOrEmpty(a.Location) ? " - " + a.Location : "");
                            activity.Group = group;
                            if (a.IsAllDay)
                            {
                                // All-day activities are marked active and span exactly from to
                                // to, whatever dates the event itself carries.
                                activity.IsActive = true;
                                activity.StartTime = from;
                                activity.EndTime = to;
                            }
                            else
                            {
                                // Clipping example: with from at 08:00 and an event running 07:30
                                // to 09:00, the activity runs 08:00 to 09:00.
                                activity.StartTime = from > a.StartTime ? from : a.StartTime;
                                activity.EndTime = to < a.EndTime ? to : a.EndTime;
                            }

                            activity.AdditionalData = a.Description;
                            return activity;
                        });
                }).ToArray();
        }
    }
}
