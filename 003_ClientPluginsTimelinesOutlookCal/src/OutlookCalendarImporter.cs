/*
 * Reads appointments from Outlook through COM late binding and turns them into timeline activities
 * and groups, and lists the calendar folders a user can choose from. GetEvents attaches to a
 * running Outlook or starts one and builds groups from Outlook categories. For each requested
 * calendar it then walks the items matching a date filter, keeps those that overlap the range, and
 * assigns each one to a category group or a per-title group. GetAllCalendarFolders starts Outlook
 * and lets ProcessFolders recurse through the folder tree, collecting calendar folders under
 * slash-joined paths. COM objects are released with Marshal.ReleaseComObject once the code has
 * finished with them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns the matching items of all given calendars, calendar by calendar and in ascending
        /// start order within each. getNewGroup and getNewActivity supply fresh objects that are
        /// filled in here. from and to bound the range, and dayStartShift decides which day all-day
        /// items belong to. The Outlook application reference is released in the finally block even
        /// when reading fails.
        /// </summary>
        [NotNull]
        public static Activity[] GetEvents([NotNull] List<OutlookCalendar> outlookCalendars, bool useCategories, [NotNull] Func<Group> getNewGroup,
            [NotNull] Func<Activity> getNewActivity,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApplication = null;
            try
            {
                try
                {
                    // Tries the running Outlook instance first. A FileNotFoundException whose
                    // message contains that text is logged and the lookup is tried once more; any
                    // other FileNotFoundException is rethrown and leaves the method.
                    try
                    {
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        if (!ex.Message.Contains("does not specify a valid"))
                            throw;
                        ApplicationLog.WriteError(ex);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // Reached when either lookup fails with a COMException; a new Outlook instance
                    // is created from the ProgID instead.
                    ApplicationLog.WriteError(ex);
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Session is used later for GetFolderFromID, and the MAPI namespace for categories
                // and the default calendar.
                var outlookNamespace = InvokeMember(outlookApplication, "Session", BindingFlags.GetProperty);
                var activities = new List<Activity>();
                // Holds the category groups; each calendar swaps its own default group into this
                // list further down.
                var outlookGroups = new OutlookGroups();
                var mapiNamespace = InvokeMember(outlookApplication, "GetNamespace",
                    BindingFlags.InvokeMethod, "MAPI");

                try
                {
                    // Each category becomes a group named after it, so GetGroup can later match
                    // item categories by that name.
                    var getCategories =
                        (IEnumerable)InvokeMember(mapiNamespace, "Categories", BindingFlags.GetProperty);

                    foreach (var item in getCategories)
                    {
                        var group = getNewGroup();
                        group.DisplayName = InvokeMember(item, "Name", BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        // The color mapping throws for indexes outside 0 to 25.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(item, "Color", BindingFlags.GetProperty));
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(getCategories);
                }
                catch (COMException)
                {
                    //Ignore the exception. User has none categories.
                }

                // Finds the items that overlap the range; they are checked again against the range
                // below before any is used.
                var eventFilter = "[Start] <= '" + to.ToString("g") + "' AND [End] >= '" + from.ToString("g") + "'";

                foreach (var calendar in outlookCalendars)
                {
                    object calendarFolder;

                    // A calendar without an id stands for the user's default calendar; otherwise
                    // the folder is looked up by its entry id.
                    if (calendar.OutlookCalendarId == null)
                        calendarFolder = InvokeMember(mapiNamespace, "GetDefaultFolder",
                            BindingFlags.InvokeMethod, Convert.ToInt32(9)); //olFolderCalendar
                    else
                        calendarFolder = InvokeMember(outlookNamespace, "GetFolderFromID",
                            BindingFlags.InvokeMethod, calendar.OutlookCalendarId);

                    var items = InvokeMember(calendarFolder, "Items",
                        BindingFlags.InvokeMethod);

                    // Replaces the previous calendar's default, so items without a matching
                    // category land in the group of the calendar they came from. Activities built
                    // earlier keep the group object they were given.
                    var defaultGroup = getNewGroup();
                    defaultGroup.DisplayName = calendar.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.Color = calendar.Color;
                    defaultGroup.SourceId = calendar.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(defaultGroup);

                    // Recurring appointments are expanded into their occurrences. Find then
                    // returns the first item matching the filter, and FindNext returns each
                    // following one.
                    InvokeMember(items, "IncludeRecurrences", BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty, true);
                    InvokeMember(items, "Sort",
                        BindingFlags.InvokeMethod, "[Start]", false); //IncludeRecurrences needs to be sorted
                    var item = InvokeMember(items, "Find",
                        BindingFlags.InvokeMethod, eventFilter);

                    // Per-title groups are reset for each calendar, so the same title in two
                    // calendars gives two separate group objects.
                    Dictionary<string, Group> groupsDict = new Dictionary<string, Group>();

                    // The loop ends when Find or FindNext returns null.
                    while (item != null)
                    {
                        DateTime startTime = (DateTime)InvokeMember(item, "Start", BindingFlags.GetProperty);
                        DateTime endTime = (DateTime)InvokeMember(item, "End", BindingFlags.GetProperty);
                        var allDayEvent = (bool)InvokeMember(item, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed items must overlap the range and have a positive length; all-day
                        // items qualify when they start on or before the shifted start day of
                        // from and end after it.
                        if (!allDayEvent && startTime <= to && endTime >= from && startTime < endTime ||
                            allDayEvent && DateTimeHelper.FromUnshiftedDateTime(startTime) <= from.AsStartDate(dayStartShift)
                                && DateTimeHelper.FromUnshiftedDateTime(endTime) > from.AsStartDate(dayStartShift))
                        {
                            var title = InvokeMember(item, "Subject", BindingFlags.GetProperty).ToString();

                            var location = InvokeMember(item, "Location", BindingFlags.GetProperty).ToString();
                            var entryId = InvokeMember(item, "EntryID", BindingFlags.GetProperty).ToString();
                            var activity = getNewActivity();
                            var body = InvokeMember(item, "Body", BindingFlags.GetProperty).ToString();
                            var htmlBody = InvokeMember(item, "HTMLBody", BindingFlags.GetProperty).ToString();

                            // Example: title Standup with location Room 4 gives "Standup (Room
                            // 4)"; an empty location adds nothing.
                            activity.DisplayName =
                                title
                                + (!string.IsNullOrEmpty(location)
                                    ? " (" + location + ")"
                                    : "");

                            var categories = InvokeMember(item, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                                activity.Group = outlookGroups.GetGroup(categories);
                            else
                            {
                                // Keys are lowercased, so "Standup" and "standup" share one group,
                                // whose name and color come from the first title seen.
                                var key = title;
                                if (!groupsDict.ContainsKey(key.ToLower()))
                                {
                                    var g = getNewGroup();
                                    g.DisplayName = key;
                                    g.DisplayKey = g.DisplayName;
                                    g.Color = RandomColorGenerator.GetRandomColor(key);
                                    g.SourceId = key;
                                    groupsDict.Add(key.ToLower(), g);
                                }
                                activity.Group = groupsDict[key.ToLower()];
                            }

                            // Example: body "a" with an empty HTML body gives "Description:", a
                            // newline and "a". An empty body with HTML body "<p>x</p>" gives the
                            // HTML alone, without the prefix. When both are set, body and HTML are
                            // joined under the prefix.
                            var tooltipDescription = string.IsNullOrEmpty(body) && string.IsNullOrEmpty(htmlBody)
                                ? ""
                                : !string.IsNullOrEmpty(body)
                                    ? (!string.IsNullOrEmpty(htmlBody)
                                        ? "Description:" + Environment.NewLine + body + Environment.NewLine + htmlBody
                                        : "Description:" + Environment.NewLine + body)
                                    : htmlBody;

                            activity.TooltipDescription = tooltipDescription;

                            var detailsDescription = tooltipDescription;

                            // Both descriptions are built from the display name and the combined
                            // text, and the tooltip replaces the one assigned just above.
                            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, detailsDescription);
                            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, detailsDescription);

                            activity.SourceId = entryId;

                            // All-day items cover the whole requested range and are marked
                            // inactive.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range: for a range of 09:00 to
                                // 17:00, an item from 08:00 to 10:00 becomes 09:00 to 10:00.
                                activity.StartTime = from > startTime ? from : startTime;
                                activity.EndTime = to < endTime ? to : endTime;
                            }
                            activities.Add(activity);
                        }
                        // Each item is released before FindNext fetches the next one.
                        Marshal.ReleaseComObject(item);
                        item = InvokeMember(items, "FindNext", BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(calendarFolder);
                }
                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(outlookNamespace);
                // Activities from all calendars are returned together in one array.
                return activities.ToArray();
            }
            finally
            {
                if (outlookApplication != null)
                    Marshal.ReleaseComObject(outlookApplication);
            }
        }

        /// <summary>
        /// Unlike GetEvents, this always creates a new Outlook instance through the ProgID, and it
        /// throws InvalidOperationException when that ProgID isn't registered. The walk starts at
        /// the session's top-level folders with an empty path and level 0.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic outlookApp = null;
            try
            {
                Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null) throw new InvalidOperationException(@"Is Microsoft Outlook installed ?");
                outlookApp = Activator.CreateInstance(outlookType);

                var session = outlookApp.Session;
                var folders = session.Folders;
                var result = new List<OutlookCalendarFolder>();
                ProcessFolders(result, "", folders, 0);
                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(folders);
                return result;
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Walks one folder collection with GetFirst and GetNext, adding each folder whose default
        /// item type is 1 together with its path and entry id. name is the parent's path and level
        /// the depth, 0 for top-level folders.
        /// </summary>
        private static void ProcessFolders(List<OutlookCalendarFolder> list, string name, dynamic folders, int level)
        {
            dynamic folder = folders.GetFirst();
            while (folder != null)
            {
                try
                {
                    var folderType = folder.DefaultItemType;
                    if (folderType == 1)
                    {
                        var folderName = folder.Name;
                        var folderEntryId = folder.EntryId;

                        // Example: parent path "Mailbox" and folder "Calendar" give
                        // "Mailbox/Calendar"; at the top level the folder name alone is used.
                        list.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(name)
                                ? folderName.ToString()
                                : name + @"/" + (folderName == null ? null : folderName.ToString()),
                            Id = folderEntryId.ToString()
                        });
                    }
                    var childFolders = folder.Folders;

                    // Descends into calendar folders at any depth, and into any folder at level 0
                    // or 1. Non-calendar folders at level 2 are still inspected, but their
                    // children are visited only if the folder itself is a calendar.
                    if (folderType == 1 || level <= 1)
                        ProcessFolders(list,
                            string.IsNullOrEmpty(name)
                                ? folder.Name.ToString()
                                : name + @"/" + (folder.Name == null ? null : folder.Name.ToString()), childFolders, level + 1);

                    Marshal.ReleaseComObject(childFolders);
                }
                catch (Exception ex)
                {
                    // A folder that throws is logged and skipped.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(folder);
                    // Advancing inside finally means a failing folder does not stop the walk over
                    // its siblings.
                    folder = folders.GetNext();
                }
            }
        }

        /// <summary>
        /// Late-bound call through reflection on the object's runtime type. The binding flags pick
        /// a property get, a property set or a method call, and args are passed as the call's
        /// arguments.
        /// </summary>
        private static object InvokeMember(object target, string name, BindingFlags bindingFlags, params object[] args)
        {
            return target.GetType().InvokeMember(name, bindingFlags, null, target, args);
        }
    }
}
