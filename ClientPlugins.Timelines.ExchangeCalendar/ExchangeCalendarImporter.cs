/*
 * Loads calendar items for a time range and turns them into activities that all share one group
 * built per call. GetEvents chooses the source from the timeline's stored properties. A stored
 * username and encrypted password go through the legacy Exchange service. Otherwise a non-null
 * access token goes through the Office 365 service, and with neither it throws. Both converters
 * then skip timed items that start before the shifted start of `from`, clip the rest to the range,
 * and stretch all-day items over the whole range as inactive activities.
 */
using System;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using System.Collections.Generic;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// The credential check runs first, so a timeline that has both a username/password pair
        /// and an access token always takes the legacy path. `from` and `to` are used both for
        /// fetching and as the clipping bounds of every returned activity.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue(
                ExchangeCalendarTimelineProperty.Password,
                out var encryptedPassword) &&
                timeline.Properties.TryGetValue(
                ExchangeCalendarTimelineProperty.Username,
                out var username))
            {
                // The password is decrypted only here, just before the call, through the
                // caller-supplied decryptPassword.
                var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)encryptedPassword), from, to);
                return ConvertLegacyCalendarItemsToActivitiesBasedOnStartTime(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }
            else if (timeline.AccessToken != null)
            {
                // `.Result` blocks until the asynchronous fetch completes, so GetEvents stays
                // synchronous for its callers.
                var calendarItems = office365CalenderService.GetCalendarItems(from, to, timeline).Result;
                return ConvertCalendarItemsToActivitiesBasedOnStartTime(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift);
            }
            else
            {
                // Reached when the timeline has no username/password pair and no access token.
                throw new Exception(Resources.Cloud_Failed_LoadData);
            }
        }

        /// <summary>
        /// Keeps all-day items and items starting at or after the shifted day start; an item that
        /// started on an earlier day is left to that day.
        /// </summary>
        private static Activity[] ConvertCalendarItemsToActivitiesBasedOnStartTime(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // One group is made per call and shared by every activity returned, so all items of
            // one fetch carry the same colour, name and source id.
            List<Activity> activities = new();
            Group group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(21, 135, 220);
            group.DisplayName = Resources.ImportSource_ExchangeCalendar_SourceName;
            group.SourceId = Resources.ImportSource_ExchangeCalendar_SourceName;
            // DisplayKey copies DisplayName, which is the same resource string as SourceId.
            group.DisplayKey = group.DisplayName;

            for (int index = 0; index < calendarItems.Length; index++)
            {
                var calendarItem = calendarItems[index];

                // All-day items bypass this filter and are kept even if they began earlier. A
                // timed item is kept only if its start is not earlier than `from` shifted by
                // dayStartShift.
                if (!calendarItem.isAllDay && from.GetShiftedTime(dayStartShift) > calendarItem.start.dateTime)
                {
                    continue;
                }

                var calendarEvent = getNewActivity();

                calendarEvent.SourceId = calendarItem.id;
                // Subject, then location in parentheses if present, then categories in brackets
                // with no space before them. For example, "Standup", "Room 2" and ["Team",
                // "Daily"] give "Standup (Room 2)[Team, Daily]".
                calendarEvent.DisplayName = calendarItem.subject + (string.IsNullOrEmpty(calendarItem.location.displayName) ? "" : " (" + calendarItem.location.displayName + ")") + (calendarItem.categories != null && calendarItem.categories.Count > 0 ? "[" + string.Join(", ", calendarItem.categories) + "]" : "");

                calendarEvent.Group = group;
                // AdditionalData keeps the bare subject, without the location and category
                // decorations added to DisplayName.
                calendarEvent.AdditionalData = calendarItem.subject;

                if (calendarItem.isAllDay)
                {
                    // All-day items are marked inactive and cover exactly `from` to `to`, whatever
                    // their own start and end are.
                    calendarEvent.IsActive = false;
                    calendarEvent.StartTime = from;
                    calendarEvent.EndTime = to;
                }
                else
                {
                    // Start and end are converted to local time and clipped to the range. For
                    // example, an item running 17:00–19:00 with `to` at 18:00 ends at 18:00.
                    calendarEvent.StartTime = from > calendarItem.start.dateTime.ToLocalTime() ? from : calendarItem.start.dateTime.ToLocalTime();
                    calendarEvent.EndTime = to < calendarItem.end.dateTime.ToLocalTime() ? to : calendarItem.end.dateTime.ToLocalTime();
                }

                activities.Add(calendarEvent);
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Mirrors the Office 365 converter for legacy CalendarItemType items. The start is
        /// converted to local time before the day-start comparison, and the id comes from
        /// ItemId.Id.
        /// </summary>
        private static Activity[] ConvertLegacyCalendarItemsToActivitiesBasedOnStartTime(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            List<Activity> activities = new();
            Group group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(21, 135, 220);
            group.DisplayName = Resources.ImportSource_ExchangeCalendar_SourceName;
            group.SourceId = Resources.ImportSource_ExchangeCalendar_SourceName;
            group.DisplayKey = group.DisplayName;

            for (int index = 0; index < calendarItems.Length; index++)
            {
                var calendarItem = calendarItems[index];

                // As in the Office 365 path, only timed items starting before `from` shifted by
                // dayStartShift are dropped.
                if (!calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) > calendarItem.Start.ToLocalTime())
                {
                    continue;
                }

                var calendarEvent = getNewActivity();

                calendarEvent.SourceId = calendarItem.ItemId.Id;
                // Uses the same naming scheme as the Office 365 path; here Categories is an array,
                // so emptiness is checked by Length.
                calendarEvent.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location) ? "" : " (" + calendarItem.Location + ")") + (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : "[" + string.Join(", ", calendarItem.Categories) + "]");

                calendarEvent.Group = group;
                calendarEvent.AdditionalData = calendarItem.Subject;

                if (calendarItem.IsAllDayEvent)
                {
                    calendarEvent.IsActive = false;
                    calendarEvent.StartTime = from;
                    calendarEvent.EndTime = to;
                }
                else
                {
                    // Clipped the same way as the Office 365 items: the later of `from` and the
                    // local start, the earlier of `to` and the local end.
                    calendarEvent.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                    calendarEvent.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
                }

                activities.Add(calendarEvent);
            }

            return activities.ToArray();
        }
    }
}
