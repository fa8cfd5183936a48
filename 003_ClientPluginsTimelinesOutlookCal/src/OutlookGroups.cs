/*
 * Collects the groups for calendar items and resolves an item's category string to one of them.
 * The list holds the category groups plus one default group, which SetDefaultGroup swaps as each
 * calendar is read. GetGroup returns the group whose name equals the first listed category, or
 * else the default. MapOutlookColorToColor turns an Outlook category color index into the color
 * value the groups use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using JetBrains.Annotations;

// ReSharper disable once CheckNamespace

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called; GetGroup throws while it is null.
        /// </summary>
        [CanBeNull] private Group defaultGroup;

        [NotNull]
        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        public void SetDefaultGroup([NotNull] Group defaultGroup)
        {
            // The previous default is taken out before the new one is added, so defaults from
            // earlier calls don't pile up in the list. On the first call there is nothing to
            // remove.
            if (this.Contains(this.defaultGroup))
                this.Remove(this.defaultGroup);

            this.defaultGroup = defaultGroup;
            this.Add(this.defaultGroup);
        }

        /// <summary>
        /// Accepts indexes 0 through 25 and throws ArgumentOutOfRangeException for any other value.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: //"none",
                    return ColorHelper.RgbValuesToColor(255, 255, 255);
                case 1: //"red",
                    return ColorHelper.RgbValuesToColor(239, 89, 89);
                case 2: //"orange",
                    return ColorHelper.RgbValuesToColor(255, 151, 140);
                case 3: //"peach",
                    return ColorHelper.RgbValuesToColor(255, 189, 90);
                case 4: //"yellow",
                    return ColorHelper.RgbValuesToColor(255, 251, 90);
                case 5: //"green",
                    return ColorHelper.RgbValuesToColor(197, 249, 255);
                case 6: //"teal",
                    return ColorHelper.RgbValuesToColor(123, 214, 255);
                case 7: //"olive",
                    return ColorHelper.RgbValuesToColor(123, 239, 90);
                case 8: //"blue",
                    return ColorHelper.RgbValuesToColor(189, 151, 255);
                case 9: //"purple",
                    return ColorHelper.RgbValuesToColor(222, 90, 255);
                case 10: //"maroon",
                    return ColorHelper.RgbValuesToColor(255, 90, 255);
                case 11: //"steel",
                    return ColorHelper.RgbValuesToColor(255, 90, 189);
                case 12: //"darksteel",
                    return ColorHelper.RgbValuesToColor(90, 123, 222);
                case 13: //"gray",
                    return ColorHelper.RgbValuesToColor(104, 104, 104);
                case 14: //"darkgray",
                    return ColorHelper.RgbValuesToColor(106, 106, 106);
                case 15: //"black",
                    return ColorHelper.RgbValuesToColor(109, 109, 109);
                case 16: //"darkred",
                    return ColorHelper.RgbValuesToColor(180, 0, 0);
                case 17: //"darkorange",
                    return ColorHelper.RgbValuesToColor(197, 61, 0);
                case 18: //"darkpeach",
                    return ColorHelper.RgbValuesToColor(202, 81, 0);
                case 19: //"darkyellow",
                    return ColorHelper.RgbValuesToColor(134, 180, 0);
                case 20: //"darkgreen",
                    return ColorHelper.RgbValuesToColor(0, 135, 20);
                case 21: //"darkteal",
                    return ColorHelper.RgbValuesToColor(0, 148, 134);
                case 22: //"darkolive",
                    return ColorHelper.RgbValuesToColor(4, 103, 0);
                case 23: //darkblue
                    return ColorHelper.RgbValuesToColor(0, 82, 164);
                case 24: //"darkpurple",
                    return ColorHelper.RgbValuesToColor(90, 0, 180);
                case 25: //darkmaroon
                    return ColorHelper.RgbValuesToColor(141, 0, 152);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        public Group GetGroup([CanBeNull] string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("Empty Outlook calendar groups list.");

            // Null or empty categories give the default group.
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            // Only the first of the semicolon-separated categories counts: "Work; Travel" is
            // looked up as "Work". The comparison is exact and case-sensitive. Because the default
            // group is also in the list, a category equal to the calendar's name resolves to it.
            var categoriesFirst = categories.Split(';').First().Trim();

            var result = this.FirstOrDefault(e => e.DisplayName == categoriesFirst);

            // A category with no group of that name falls back to the default as well.
            if (result == null)
                result = DefaultGroup;
            return result;
        }
    }
}
