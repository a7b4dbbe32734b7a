/*
 * Holds data for calendars and their events, and FromGoogleEvent turns a Google Calendar API Event
 * into a CalendarEvent, copying its text fields and reducing start and end to DateTime values.
 */
using System;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class CalendarGroup
{
    public string Id { get; set; } = null!;
    public string Title { get; set; } = null!;
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; } = null!;
}

public class CalendarEvent
{
    public string Id { get; set; } = null!;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public string? Location { get; set; }
    public bool IsAllDay { get; set; }

    public static CalendarEvent FromGoogleEvent(Event googleEvent)
    {
        var calendarEvent = new CalendarEvent
        {
            Id = googleEvent.Id,
            Summary = googleEvent.Summary,
            Description = googleEvent.Description,
            Location = googleEvent.Location,
        };

        // All-day means the start has only a date and no time; the end is not checked.
        calendarEvent.IsAllDay = googleEvent.Start.DateTime == null;
        // Date-only values are parsed in the invariant culture to midnight of that day; ParseExact
        // throws on any other format.
        calendarEvent.StartTime = googleEvent.Start.DateTime ?? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        calendarEvent.EndTime = googleEvent.End.DateTime ?? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        return calendarEvent;
    }
}
