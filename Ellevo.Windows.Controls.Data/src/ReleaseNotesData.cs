/*
 * Turns a release-notes XML document into slide groups for a product version, and can merge
 * several results into one. The versioned FromXml reads one of two layouts. The first is a flat
 * "slides" layout holding a "split" element, which it wraps into a single "Product Updates" group.
 * The second is a set of "groups" elements tagged with base versions, from which
 * DetermineBestSlideGroups picks and merges the ones at or above the last dismissed version. The
 * data-set FromXml reads only the flat layout, and the merging constructor appends data-set slides
 * after the main notes' groups.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using static QuadeRex.Diagnostics.ExceptionHelpers;

#endregion

namespace Ellevo.Windows.Controls.Data
{
    public class ReleaseNotesData
    {
        #region Constants

        /// <summary>
        /// NotesElementTag is compared case-insensitively with the root's local name; the other two
        /// are read as attribute names.
        /// </summary>
        public const string NotesElementTag = "notes";
        public const string BaseVersionTag  = "base-version";
        public const string DisplayVersionAttribute = "display-version";

        #endregion Constants

        #region Properties
        
        public Version Version { get; }
        public string VersionString { get; }
        public string DisplayVersionString { get; }
        public SlideGroups Groups { get; }
        /// <summary>
        /// Set by the versioned FromXml to the larger of the Major and Minor values of DiffTo
        /// against the last dismissed version; null for data-set notes.
        /// </summary>
        public int? VersionDelta { get; private set; }
        public Version LastDismissed { get; }

        public static string GetOptimalVersionString(Version version)
        {
            if (ReferenceEquals(version, null))
            {
                return null;
            }
            if (version.Revision != 0)
            {
                return version.ToString(4);
            }
            if (version.Build != 0)
            {
                return version.ToString(3);
            }
            return version.ToString(2);
        }

        #endregion Properties
        #region Methods

        #region Constructors

        public ReleaseNotesData(Version version, string displayVersion, SlideGroups groups, Version lastDismissed = null, int? versionDelta = null)
        {
            ThrowIfNull(version, nameof(version));
            ThrowIfNull(groups, nameof(groups));
            Version = version;
            VersionString = GetOptimalVersionString(version);            
            // A null display version falls back to the trimmed version string.
            DisplayVersionString = displayVersion ?? VersionString;
            
            Groups = groups;
            VersionDelta = versionDelta;
            LastDismissed = lastDismissed;
        }

        /// <summary>
        /// The main notes, when given, supply the display and version strings, delta, last
        /// dismissed version and their groups, which come first; Version itself always comes from
        /// the argument. The slides of each data set are then concatenated in order into one
        /// trailing "Product Updates" group. With no main notes, only that group is present.
        /// </summary>
        public ReleaseNotesData(IEnumerable<ReleaseNotesData> dataSets, Version version, ReleaseNotesData releaseNotes = null)
        {
            ThrowIfNull(version, nameof(version));
            ThrowIfNull(dataSets, nameof(dataSets));

            Version = version;
            VersionString = GetOptimalVersionString(version);
            DisplayVersionString = VersionString;
            var groups = new List<SlideGroup>();
            if (releaseNotes != null)
            {
                DisplayVersionString = releaseNotes.DisplayVersionString;
                VersionString        = releaseNotes.VersionString;
                VersionDelta         = releaseNotes.VersionDelta;
                LastDismissed        = releaseNotes.LastDismissed;
                groups.AddRange(releaseNotes.Groups);
            }
            var dataSetSlides = new List<Slide>();
            foreach (ReleaseNotesData dataSet in dataSets)
            {
                // Only the first group is read; data sets built by the data-set FromXml hold
                // exactly one group.
                dataSetSlides.AddRange(dataSet.Groups.FirstOrDefault().Slides);
            }

            groups.Add(new SlideGroup("Product Updates", new Slides(dataSetSlides)));

            Groups = new SlideGroups(groups);
        }

        #endregion Constructors

        #region IO

        /// <summary>
        /// Returns null when the root is not "notes" or no groups result. The flat layout is tried
        /// only when there are no "groups" children. A "slides" element without "split" falls
        /// through to the grouped path, which returns null for an empty list.
        /// </summary>
        public static ReleaseNotesData FromXml(XElement element, Version version, Version lastDismissedVersion)
        {
            ThrowIfNull(element, nameof(element));
            ThrowIfNull(version, nameof(version));

            if (!string.Equals(element.Name.LocalName, NotesElementTag, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var displayVersion = element.GetAttributeAsString(DisplayVersionAttribute);
            var groupingElements = element.Elements().Where( e => Slide.NameEquals(e, "groups")).ToList();
            if (groupingElements.IsEmpty())
            {
                var slidesElement = element.Elements().FirstOrDefault(e => Slide.NameEquals(e, "slides"));
                if (slidesElement.HasElement("split"))
                {
                    var slides = Slides.FromXml(slidesElement, null);                    
                    var groups = new SlideGroups(new List<SlideGroup> { new SlideGroup("Product Updates", slides) });
                    // Example: a Major of 1 and a Minor of 3 from DiffTo give a delta of 3.
                    var diff = ((FlexiVersion)version).DiffTo((FlexiVersion)lastDismissedVersion);
                    return new ReleaseNotesData(version, displayVersion, groups, lastDismissedVersion, Math.Max(diff.Major.Value, diff.Minor.Value));
                }
            }

            var bestSlideGroups = DetermineBestSlideGroups(groupingElements, (FlexiVersion)version, lastDismissedVersion);            
            if (bestSlideGroups != null)
            {
                var diff = ((FlexiVersion)version).DiffTo((FlexiVersion)lastDismissedVersion);
                return new ReleaseNotesData(version, displayVersion, bestSlideGroups, lastDismissedVersion, Math.Max(diff.Major.Value, diff.Minor.Value));
            }

            return null;
        }

        /// <summary>
        /// Accepts only the flat "slides" layout with "split"; grouped content yields null. The id
        /// goes to Slides.FromXml, and no last dismissed version or delta is kept.
        /// </summary>
        public static ReleaseNotesData FromXml(XElement element, Version version, string dataSetID)
        {
            ThrowIfNull(element, nameof(element));
            ThrowIfNull(dataSetID, nameof(dataSetID));

            if (!string.Equals(element.Name.LocalName, NotesElementTag, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var displayVersion = element.GetAttributeAsString(DisplayVersionAttribute);
            var groupingElements = element.Elements().Where(e => Slide.NameEquals(e, "groups")).ToList();
            if (groupingElements.IsEmpty())
            {
                var slidesElement = element.Elements().FirstOrDefault(e => Slide.NameEquals(e, "slides"));
                if (slidesElement.HasElement("split"))
                {
                    var slides = Slides.FromXml(slidesElement, dataSetID);
                    var groups = new SlideGroups(new List<SlideGroup> { new SlideGroup("Product Updates", slides) });
                    return new ReleaseNotesData(version, displayVersion, groups);
                }
            }            

            return null;
        }

        #endregion IO

        #region Private Methods

        /// <summary>
        /// Used when nothing has been dismissed: returns the groups of the first element whose
        /// base-version is missing or blank, or null if every element has one.
        /// </summary>
        static SlideGroups FindDefaultSlideGroups(IEnumerable<XElement> groupingElements)
        {
            foreach (var groupingElement in groupingElements)
            {
                var baseVersionStr = groupingElement.GetAttributeAsString(BaseVersionTag);
                if (string.IsNullOrWhiteSpace(baseVersionStr))
                {
                    return SlideGroups.FromXml(groupingElement);
                }
            }

            return null;
        }

        /// <summary>
        /// Elements whose base-version parses and is at or above the last dismissed version
        /// qualify; others are skipped. The first qualifying element is the target, and later ones
        /// append their "group" children, minus the bugs-or-smaller-enhancements group, to it,
        /// changing the loaded XML. Example: last dismissed 3.1 with bases 3.0, 3.2, 3.4 in order:
        /// 3.2 is the target and gains 3.4's feature groups.
        /// </summary>
        private static SlideGroups DetermineBestSlideGroups(IList<XElement> groupingElements, FlexiVersion version, FlexiVersion? lastDismissedVersion)
        {
            if (groupingElements.IsEmpty())
            {
                return null;
            }

            // With no usable last dismissed version there is nothing to compare, so the
            // unversioned element is used.
            if (!lastDismissedVersion.HasValue || (lastDismissedVersion.HasValue && lastDismissedVersion.Value.IsEmpty))
            {
                return FindDefaultSlideGroups(groupingElements);
            }

            var smallestDiff = FlexiVersion.Empty;
            XElement bestGroupingElement = null;
            XElement newestGroupingElement = null;

            foreach (var groupingElement in groupingElements)
            {
                var baseVersionStr = groupingElement.GetAttributeAsString(BaseVersionTag);
                var baseVersion = FlexiVersion.TryParse(baseVersionStr);
                if (baseVersion.HasValue && baseVersion.Value >= lastDismissedVersion.Value)
                {
                    //append new groups (not "Bugs or Smaller Enhancements")
                    if (newestGroupingElement == null)
                    {
                        newestGroupingElement = groupingElement;
                    }
                    else
                    {
                        var newerGroups = groupingElement.Elements().Where(e => Slide.NameEquals(e, "group") && !SlideGroup.IsBugsOrSmallerEnhancementsGroup(e));
                        newestGroupingElement.AddElements(newerGroups);
                    }

                    var diff = version.DiffTo(baseVersion.Value);
                    // The first qualifying element sets the held difference; later ones replace it
                    // only when their difference is greater.
                    if (smallestDiff.IsEmpty || diff > smallestDiff)
                    {
                        smallestDiff = diff;
                        bestGroupingElement = groupingElement;
                    }
                }
            }

            if (bestGroupingElement != null)
            {
                // Returns the merged target's groups whenever any element qualified.
                return SlideGroups.FromXml(newestGroupingElement);                
            }

            return null;
        }

        #endregion Private Methods

        #endregion Methods
    }
}
