/*
 * Drives the wizard page that creates or edits a calendar timeline. OnViewLoaded lists the
 * importer's calendar folders as checkable items. When State.EditedTimeline is set, it restores
 * that timeline's checked calendars, title, interval and category flag. CanMoveToNextPage runs
 * SaveTimeline on the UI dispatcher. SaveTimeline turns the checked items into calendars, fills a
 * new or edited timeline, imports its events, and adds or updates it in State. Failures land in
 * Error and decide whether the wizard may move on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
  public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
  {
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
    private string _updateInterval;
    private string _title;
    private List<OutlookCalendarModelItem> _outlookCalendarModelItems;
    private bool _connectionStatusVisible;
    private Exception _error;
    private bool _useCategories;

    public string UpdateInterval
    {
      get { return _updateInterval; }
      set
      {
        if (_updateInterval == value) return;
        _updateInterval = value;
        OnPropertyChanged(ResourceText.GetString(12054));
      }
    }

    public string Title
    {
      get { return _title; }
      set
      {
        if (_title == value) return;
        _title = value;
        OnPropertyChanged(ResourceText.GetString(12127));
      }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
      get { return _outlookCalendarModelItems; }
      set
      {
        if (_outlookCalendarModelItems == value)
          return;
        _outlookCalendarModelItems = value;
        OnPropertyChanged(ResourceText.GetString(12099));
      }
    }

    public bool ConnectionStatusVisible 
    {
      get { return _connectionStatusVisible; }
      set
      {
        if (_connectionStatusVisible == value) return;
        _connectionStatusVisible = value;
        OnPropertyChanged(ResourceText.GetString(12146));
      }
    }

    public Exception Error 
    {
      get { return _error; }
      set
      {
        if (_error == value)
          return;
        _error = value;
        OnPropertyChanged(ResourceText.GetString(12186));
      }
    }    

    /// <summary>
    /// Before OnViewLoaded fills the list, the answer comes from an embedded constant rather than a
    /// count.
    /// </summary>
    public bool MultipleCalendars 
    {
      get { return OutlookCalendars != null ? OutlookCalendars.Count > EmbeddedData.GetInt32(0) : EmbeddedData.GetInt32(1) != 0; }
    }

    public bool UseCategories
    {
      get { return _useCategories; }
      set
      {
        if (_useCategories == value)
          return;
        _useCategories = value;
        OnPropertyChanged(ResourceText.GetString(12176));
      }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
    {
      _timelineFactory = timelineFactory;
      _timelineEntityFactory = timelineEntityFactory;
      _globalAppSettings = globalAppSettings;
      // Name and Title start from the same translated resource entry; OnViewLoaded may replace
      // Title when editing.
      Name = Translation.Current[ResourceText.GetString(12174)];
      Title = Translation.Current[ResourceText.GetString(12174)];
      UpdateInterval = ResourceText.GetString(12196);
      HelpTopic = Finkit.ManicTime.Common.WebTopics.HelpAddOutlookTimeline;
      UseCategories = EmbeddedData.GetInt32(0) != 0;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
      base.OnViewLoaded(isReloaded);

      // The list is rebuilt on every load, including reloads, so checks set earlier are reset
      // before being restored below.
      var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
      var list = outlookCalendarFolders.Select(f => new OutlookCalendarModelItem
      {
        OutlookCalendarFolder = f
      }).ToList();
      OutlookCalendars = list;
      // When the folder count equals the embedded value, the item at another embedded index is set
      // as checked.
      if (OutlookCalendars.Count() == EmbeddedData.GetInt32(0))
        OutlookCalendars[EmbeddedData.GetInt32(1)].IsChecked = EmbeddedData.GetInt32(0) != 0;

      // Editing mode marks every folder whose Id matches a calendar already stored in the
      // timeline.
      if (State.EditedTimeline != null)
      {
        OutlookCalendars.Where(IsCalendarInEditedTimeline).Each(a =>
        {
          a.IsChecked = EmbeddedData.GetInt32(0) != 0;
        });

        Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[ResourceText.GetString(12249)] : State.EditedTimeline.DisplayName;
        // The interval is shown as whole seconds text, which SaveTimeline parses back with
        // TimeSpan.FromSeconds.
        UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
        UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
      }

      OnPropertyChanged(ResourceText.GetString(12287));
    }

    public override Task<bool> CanMoveToNextPage()
    {
      // The body runs through the dispatcher because it reads and sets bound properties and
      // SaveTimeline changes State. Task.Run keeps the caller from blocking on that.
      return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
       {
         // Empty or non-integer interval text is replaced by a resource value before saving, so
         // int.Parse in SaveTimeline sees the replaced text.
         if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _)) 
           UpdateInterval = ResourceText.GetString(10273);
         
         if (SaveTimeline()) return EmbeddedData.GetInt32(0) != 0;

         // The connection status is shown only when saving did not succeed, whether nothing was
         // checked or an exception occurred.
         ConnectionStatusVisible = EmbeddedData.GetInt32(0) != 0;
         return EmbeddedData.GetInt32(1) != 0;
       }));
    }

    private OutlookCalendar GetOutlookCalendarFromModelItem(OutlookCalendarModelItem item)
    {
      return new OutlookCalendar()
      {
        Name = item.OutlookCalendarFolder.Name,
        OutlookCalendarId = item.OutlookCalendarFolder.Id,
        Color = GetColorFromTimelineOrGenerate(item.OutlookCalendarFolder.Id)
      };
    }

    private int GetColorFromTimelineOrGenerate(string currentCalendarGroupOutlookId)
    {
      // A calendar already in the edited timeline keeps its stored color; any other gets one fixed
      // RGB color from embedded bytes. SingleOrDefault throws if two stored calendars share the
      // Id, and SaveTimeline's catch records that.
      return State.EditedTimeline != null && ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(oc => oc.OutlookCalendarId == currentCalendarGroupOutlookId) is OutlookCalendar outlookCalendar && outlookCalendar != null 
        ? outlookCalendar.Color
        : ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt32(4), (byte)EmbeddedData.GetInt32(5), (byte)EmbeddedData.GetInt32(6));
    }

    private bool SaveTimeline()
    {
      try
      {
        var selectedCalendars = OutlookCalendars
          .Where(c => c.IsChecked)
          .Select(GetOutlookCalendarFromModelItem)
          .ToList();

        // With nothing checked, it returns the same result as the exception path, without touching
        // State or Error.
        if (selectedCalendars.Count() == 0)
          return EmbeddedData.GetInt32(1) != 0;

        OutlookCalendarTimeline timeline;
        if (State.EditedTimeline == null)
        {
          // A new timeline is created with one resource string as both arguments and as its
          // SourceTypeName. An existing one is changed in place.
          timeline = (OutlookCalendarTimeline)_timelineFactory.Create(ResourceText.GetString(12257), ResourceText.GetString(12257));
          timeline.SourceTypeName = ResourceText.GetString(12257);
        }
        else
        {
          timeline = (OutlookCalendarTimeline)State.EditedTimeline;
        }

        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[ResourceText.GetString(10251)] : Title;
        // An empty interval falls back to an embedded number of seconds. Text that does not parse
        // throws and ends up in Error.
        timeline.UpdateInterval = TimeSpan.FromSeconds((string.IsNullOrEmpty(UpdateInterval)) ? EmbeddedData.GetInt32(78) : int.Parse(UpdateInterval));        
        timeline.OutlookCalendars = selectedCalendars;
        timeline.UseCategories = UseCategories;
        timeline.SourceAddress = "";

        // Events are imported from midnight today through the date a fixed number of days ahead.
        // The factories bind each created group and activity to this timeline, and the day-start
        // shift comes from a settings snapshot.
        var fromDate = Clock.Now().Date;
        var toDate = Clock.Now().AddDays(EmbeddedData.GetDouble(0)).Date;
        OutlookCalendarImporter.GetEvents(selectedCalendars, UseCategories, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), fromDate, toDate, _globalAppSettings.GetSnapshot(null, EmbeddedData.GetInt32(1) != 0).GetDayStartShiftAsTimeSpan());

        // A new timeline is registered in State; an edited one is passed back as an update.
        if (State.EditedTimeline == null)
          State.AddTimeline(timeline);
        else
          State.UpdateTimeline(timeline);

        return EmbeddedData.GetInt32(0) != 0;
      }
      catch (Exception ex)
      {
        // Setting Error raises a property change so the view can show the failure; the method then
        // reports failure.
        Error = ex;
      }
      return EmbeddedData.GetInt32(1) != 0;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
      // Returning null means no page follows this one.
      return null;
    }

    public override bool IsLastPage => EmbeddedData.GetInt32(0) != 0;

    private bool IsCalendarInEditedTimeline(OutlookCalendarModelItem item)
    {
      return ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(a => a.OutlookCalendarId == item.OutlookCalendarFolder.Id);
    }
  }
}
