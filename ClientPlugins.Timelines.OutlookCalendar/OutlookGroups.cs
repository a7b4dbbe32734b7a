using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// The groups made from the mail program's categories, looked up by category name, and the
	/// calendar's own group for items whose categories match none of them.
	/// </summary>
	public class OutlookGroups
	{
		private readonly Dictionary<string, Group> _groupsByCategory = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
		private Group _defaultGroup;

		public void Add(Group group)
		{
			_groupsByCategory[group.DisplayName] = group;
		}

		public void SetDefaultGroup(Group group)
		{
			_defaultGroup = group;
		}

		/// <summary>
		/// An item's categories come as one comma-separated string, e.g. "Team, Travel". The first
		/// category with a group gives the item's group; with none, the default group does.
		/// </summary>
		public Group GetGroup(string categories)
		{
			foreach (var category in (categories ?? "").Split(','))
			{
				if (_groupsByCategory.TryGetValue(category.Trim(), out var group))
					return group;
			}
			return _defaultGroup;
		}

		/// <summary>
		/// The colour of a category colour number (OlCategoryColor: 0 is none, 1 to 25 the colours
		/// from red to dark maroon). None and unknown numbers give white.
		/// </summary>
		public static int MapOutlookColorToColor(int outlookColor)
		{
			switch (outlookColor)
			{
				case 1: return ColorHelper.RgbValuesToColor(231, 161, 162); // red
				case 2: return ColorHelper.RgbValuesToColor(249, 186, 137); // orange
				case 3: return ColorHelper.RgbValuesToColor(247, 221, 143); // peach
				case 4: return ColorHelper.RgbValuesToColor(252, 250, 144); // yellow
				case 5: return ColorHelper.RgbValuesToColor(120, 209, 104); // green
				case 6: return ColorHelper.RgbValuesToColor(159, 220, 201); // teal
				case 7: return ColorHelper.RgbValuesToColor(198, 210, 176); // olive
				case 8: return ColorHelper.RgbValuesToColor(157, 183, 232); // blue
				case 9: return ColorHelper.RgbValuesToColor(181, 161, 226); // purple
				case 10: return ColorHelper.RgbValuesToColor(218, 174, 194); // maroon
				case 11: return ColorHelper.RgbValuesToColor(218, 217, 220); // steel
				case 12: return ColorHelper.RgbValuesToColor(107, 121, 148); // dark steel
				case 13: return ColorHelper.RgbValuesToColor(191, 191, 191); // gray
				case 14: return ColorHelper.RgbValuesToColor(111, 111, 111); // dark gray
				case 15: return ColorHelper.RgbValuesToColor(79, 79, 79); // black
				case 16: return ColorHelper.RgbValuesToColor(193, 26, 37); // dark red
				case 17: return ColorHelper.RgbValuesToColor(226, 98, 13); // dark orange
				case 18: return ColorHelper.RgbValuesToColor(199, 153, 48); // dark peach
				case 19: return ColorHelper.RgbValuesToColor(185, 179, 0); // dark yellow
				case 20: return ColorHelper.RgbValuesToColor(54, 143, 43); // dark green
				case 21: return ColorHelper.RgbValuesToColor(50, 155, 122); // dark teal
				case 22: return ColorHelper.RgbValuesToColor(119, 139, 69); // dark olive
				case 23: return ColorHelper.RgbValuesToColor(40, 88, 165); // dark blue
				case 24: return ColorHelper.RgbValuesToColor(92, 63, 163); // dark purple
				case 25: return ColorHelper.RgbValuesToColor(147, 68, 107); // dark maroon
				default: return ColorHelper.RgbValuesToColor(255, 255, 255);
			}
		}
	}
}
