/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities with
 * groups. GetEvents attaches to a running Outlook or starts one, and loads its categories into an
 * OutlookGroups set. For each chosen calendar it restricts the items to the from–to window, walks
 * them and builds one activity per accepted appointment, grouped by category or by subject.
 * GetAllCalendarFolders starts Outlook and lets AppendCalendarFolders walk the folder tree to list
 * calendar folders with their entry ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public static class OutlookCalendarImporter
	{
		/// <summary>
		/// Returns the activities that overlap from–to across the given calendars. getNewGroup and
		/// getNewActivity supply fresh objects that are filled in here. dayStartShift only decides
		/// which all-day events are accepted.
		/// </summary>
		public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
		{
			// Declared outside the try so the finally block can release whichever application
			// object was obtained.
			object app = null;
			try
			{
			try
			{
				//If a calendar was open when the plugin started the open app will be loaded
				try
				{
					app = MarshalEx.GetActiveObject("Outlook.Application");
				}
				catch (FileNotFoundException exception)
				{
					// Only a FileNotFoundException carrying this message is logged and the lookup
					// retried once; any other one is rethrown.
					if (!exception.Message.Contains("OutlookCalendar.MicrosoftOutlookNotFound"))
					{
						throw;
					}
					ApplicationLog.WriteError(exception);
					app = MarshalEx.GetActiveObject("Outlook.Application");
				}
			}
			catch (COMException exception)
			{
				// A COMException from either lookup, including the retry, lands here, and Outlook
				// is then started through its ProgID.
				ApplicationLog.WriteError(exception);
				// Outlook is not already running so we need to start it
				var comType = Type.GetTypeFromProgID("Outlook.Application");
				app = Activator.CreateInstance(comType);
			}

			var session = app.GetType().InvokeMember("Session", BindingFlags.GetProperty, null, app, Array.Empty<object>());
			var activities = new List<Activity>();
			var groups = new OutlookGroups();
			// The MAPI namespace gives both the category list and, further down, the default calendar
			// folder, so it is released only after the calendar loop finishes.
			var mapiNamespace = app.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, app, new object[] {"MAPI"});

			// A COMException while reading categories only leaves the category groups unfilled;
			// appointments are still imported.
			try
			{
				var categories = (System.Collections.IEnumerable)mapiNamespace.GetType().InvokeMember(
					"Categories",
					BindingFlags.GetProperty,
					null,
					mapiNamespace,
					Array.Empty<object>());

				foreach (var category in categories)
				{
					// Each category becomes a group whose display name, display key and source id
					// are all the category name, with the color index converted by
					// MapOutlookColorToColor.
					var group = getNewGroup();
					group.DisplayName = category.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, category, Array.Empty<object>()).ToString();
					group.DisplayKey = group.DisplayName;
					group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, Array.Empty<object>()));
					group.SourceId = group.DisplayName;
					groups.Add(group);
				}
				
				Marshal.ReleaseComObject(categories);
			}
			catch (COMException)
			{
			}

			// One filter serves every calendar and keeps items that start no later than to and end
			// no earlier than from. Both dates use the current culture's "g" format, which drops
			// seconds.
			var filter = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";

			foreach (var outlookCalendar in outlookCalendars)
			{
				object calendarFolder;
				// A null id selects the namespace's default folder for argument 9; any other id is
				// resolved through the session.
				if (outlookCalendar.OutlookCalendarId == null)
				{
					calendarFolder = mapiNamespace.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, mapiNamespace, new object[] {9});
				}
				else
				{
					calendarFolder = session.GetType().InvokeMember("GetFolderFromId", BindingFlags.InvokeMethod, null, session, new object[] {outlookCalendar.OutlookCalendarId});
				}
				var items = calendarFolder.GetType().InvokeMember("Items", BindingFlags.GetProperty, null, calendarFolder, null);

//Store calendar name and color in group in case user doesn't want categories as groups
var defaultGroup = getNewGroup();
// The default group is set again for each calendar, so while that calendar's appointments are
// read, the set's default is the current calendar's group.
defaultGroup.Color = outlookCalendar.Color;
defaultGroup.DisplayName = outlookCalendar.Name;
defaultGroup.DisplayKey = defaultGroup.DisplayName;
defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
groups.SetDefaultGroup(defaultGroup);


				
// Recurrences are switched on and the items are sorted by start before Restrict is called on them.
items.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, items, new object[] {true});
items.GetType().InvokeMember("Sort", BindingFlags.InvokeMethod, null, items, new object[] {"[Start]"});

//Restrict to events where event start or end is inbetween from and to
var restrictedEvents = items.GetType().InvokeMember("Restrict", BindingFlags.InvokeMethod, null, items, new object[] {filter});
var appointment = restrictedEvents.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, restrictedEvents, null);

// Subject groups are keyed by the lower-cased subject and created per calendar. "Standup" and
// "standup" share one group named after the first spelling seen, while the same subject in two
// calendars gets two group objects.
var groupsBySubject = new Dictionary<string, Group>();

// The restricted set is walked with GetFirst and GetNext until it returns null, and each item is
// released before the next one is fetched.
while (appointment != null)
{
var start = (DateTime)appointment.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, appointment, null);
var end = (DateTime)appointment.GetType().InvokeMember("End", BindingFlags.GetProperty, null, appointment, null);
var allDayEvent = (bool)appointment.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, appointment, null);

// && binds tighter than ||. Timed events must overlap the window and have a positive length. With
// from 09:00 and to 10:00, a 08:30–09:30 meeting passes and a 10:00–10:00 one is dropped. All-day
// events pass when their unshifted start is no later than from's start date under dayStartShift.
if (!allDayEvent && start <= to && end >= from && start < end || allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))
{
	var subject = appointment.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, appointment, null).ToString();
	var body = (string)appointment.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, appointment, null);
	var location = (string)appointment.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, appointment, null);
	var entryId = (string)appointment.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, appointment, null);
	var organizer = (string)appointment.GetType().InvokeMember("Organizer", BindingFlags.GetProperty, null, appointment, null);

	var activity = getNewActivity();
	activity.SourceId = entryId;
	// A location goes in brackets after the subject, as in "Review (Room 2)"; a null or empty
	// location adds nothing.
	activity.DisplayName = subject + (!String.IsNullOrEmpty(location) ? " (" + location + ")" : "");

	var appointmentCategories = appointment.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, appointment, null).ToString();
	// With useCategories, the appointment's raw categories string is looked up in the groups set;
	// otherwise the subject picks the group.
	if (useCategories)
	{
		activity.Group = groups.GetGroup(appointmentCategories);
	}
	else
	{
		var groupName = subject;
		if (!groupsBySubject.ContainsKey(groupName.ToLower()))
		{
			var group = getNewGroup();
			group.DisplayName = groupName;
			group.DisplayKey = group.DisplayName;
			group.Color = RandomColorGenerator.GetRandomColor(groupName);
			group.SourceId = groupName;
			groupsBySubject.Add(groupName.ToLower(), group);
		}
		activity.Group = groupsBySubject[groupName.ToLower()];
	}

	// AdditionalData is empty only when both body and organizer are empty. The organizer follows the
	// From prefix, on a line after the body when there is one.
	activity.AdditionalData = String.IsNullOrEmpty(body) && String.IsNullOrEmpty(organizer) ? "" : 
		(String.IsNullOrEmpty(body)) ? "OutlookCalendar.From" + organizer : 
		(String.IsNullOrEmpty(organizer)) ? body : 
		body + Environment.NewLine + "OutlookCalendar.From" + organizer;

	// All-day events span the whole requested window and are flagged active. Timed ones are
	// clipped to it, so 08:30–09:30 in a 09:00–10:00 window becomes 09:00–09:30.
	if (allDayEvent)
	{
		activity.StartTime = from;
		activity.EndTime = to;
		activity.IsActive = true;
	}
	else
	{
		activity.StartTime = from > start ? from : start;
		activity.EndTime = to < end ? to : end;
	}
	activities.Add(activity);
}

		Marshal.ReleaseComObject(appointment);

		appointment = restrictedEvents.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, restrictedEvents, null);
	
}

	// These are released after each calendar, while the namespace and session stay alive for the
	// next calendar.
	Marshal.ReleaseComObject(restrictedEvents);
	Marshal.ReleaseComObject(items);
	Marshal.ReleaseComObject(calendarFolder);

}

Marshal.ReleaseComObject(mapiNamespace);
Marshal.ReleaseComObject(session);

return activities.ToArray();

			}

			finally
			{
				if (app != null)
					Marshal.ReleaseComObject(app);
			}
		}

		/// <summary>
		/// Unlike GetEvents, this always creates a new application object through
		/// Activator.CreateInstance instead of looking for a running one.
		/// </summary>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			object app = null;
			try
			{
				var comType = Type.GetTypeFromProgID("Outlook.Application");

				app = Activator.CreateInstance(comType);

				var session = app.GetType().InvokeMember("Session", BindingFlags.GetProperty, null, app, Array.Empty<object>());
				var folders = session.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, session, Array.Empty<object>());

				var outlookCalendarFolders = new List<OutlookCalendarFolder>();
				
				AppendCalendarFolders(outlookCalendarFolders, "", folders, 0);

				Marshal.ReleaseComObject(session);
				Marshal.ReleaseComObject(folders);

				return outlookCalendarFolders;
			}
			finally
			{
				if (app != null)
					Marshal.ReleaseComObject(app);
			}
		}

		/// <summary>
		/// Walks one folders collection with GetFirst and GetNext, adds calendar folders to list
		/// and recurses into subfolders. A folder is named "prefix -&gt; name", or just name at the
		/// top, as in "Mailbox -&gt; Calendar". An exception for one folder is logged, and the
		/// finally block still releases it and moves to the next sibling.
		/// </summary>
		private static void AppendCalendarFolders(List<OutlookCalendarFolder> list, string displayName, object foldersCollection, int nestingLevel)
		{
			var currentFolder = foldersCollection.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, foldersCollection, null);

			while (currentFolder != null)
			{
				try
				{
					var defaultItemType = currentFolder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, currentFolder, Array.Empty<object>());

					var name = currentFolder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, currentFolder, Array.Empty<object>());
					var entryId = currentFolder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, currentFolder, Array.Empty<object>());

					// The default item type 1 is the appointment, so only calendar folders are
					// listed.
					if ((int)defaultItemType == 1)
					{
						list.Add(new OutlookCalendarFolder()
							{
								Name = ((String.IsNullOrEmpty(displayName)) ? name.ToString() : displayName + " -> " + ((name != null) ? name.ToString() : null)), Id = entryId.ToString()
							});
					}

					var subfolders = currentFolder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, currentFolder, Array.Empty<object>());

					// Calendar folders are descended at any depth, other folders only at levels 0
					// and 1. A mail folder at level 2 is not searched, while a calendar at level 2
					// still has its calendar subfolders listed.
					if ((int)defaultItemType == 1 || nestingLevel <= 1)
						AppendCalendarFolders(list, (String.IsNullOrEmpty(displayName)) ? name.ToString() : displayName + " -> " + ((name != null) ? name.ToString() : null), subfolders, nestingLevel + 1);

					Marshal.ReleaseComObject(subfolders);
				}
				catch (Exception exception)
				{
					ApplicationLog.WriteError(exception);
				}
				finally
				{
					Marshal.ReleaseComObject(currentFolder);
					currentFolder = foldersCollection.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, foldersCollection, null);
				}
			}
		}
	}
}
