/*
 * Decides whether a FileSystemItem passes a selection. An abstract Filter is extended by filters
 * that test names, attributes, reparse point tags, dates and sizes, and by And, Or and Not
 * wrappers that combine other filters. Each filter carries a FilterScope of flags, and the static
 * helpers skip, or report as NotApplicable, any filter whose scope does not fit the item or the
 * caller's scope. GetFiltersFromParams turns mixed parameter lists of strings, FileAttributes
 * values, filters and nested arrays into one Filter array, which the composite constructors use.
 * The bool helpers treat an item that no filter applies to as matching, while the FilterResult
 * helpers leave that choice to the caller by returning NotApplicable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Files;
using Xceed.Utils.Paths;
using Xceed.Utils.Strings;
using Path = Xceed.Utils.Paths.Path;

namespace Xceed.FileSystem
{
    /// <summary>
    /// Base for every filter: subclasses supply the raw test in IsItemMatching(item), and the base
    /// adds scope handling around it.
    /// </summary>
    public abstract class Filter
    {
        /// <summary>
        /// Tests the item alone and ignores Scope; scope is checked by the static helpers or by the
        /// two-argument overload before this is called.
        /// </summary>
        public abstract bool IsItemMatching(FileSystemItem item);

        /// <summary>
        /// Flags telling which kinds of item the filter applies to; the composite filters override
        /// this to read and write their children's scopes instead of m_scope.
        /// </summary>
        public virtual FilterScope Scope
        {
            get
            {
                return m_scope;
            }

            set
            {
                m_scope = value;
            }
        }

        /// <summary>
        /// Files only, unless a constructor passes another scope.
        /// </summary>
        private FilterScope m_scope = FilterScope.File;

        protected Filter()
        {
        }

        protected Filter(FilterScope scope)
        {
            m_scope = scope;
        }

        /// <summary>
        /// Flattens a loose parameter list into filters. Null or empty input gives an empty array,
        /// and an array whose runtime type is exactly Filter[] is returned as the same instance,
        /// not a copy. Otherwise each element is converted in order, e.g. ("*.txt",
        /// FileAttributes.Hidden, new object[] { "a|b", "  " }) yields NameFilter("*.txt"),
        /// AttributeFilter(Hidden) and NameFilter("a|b"), and the blank string is dropped.
        /// </summary>
        public static Filter[] GetFiltersFromParams(params object[] filters)
        {
            if(filters == null || filters.Length == 0)
            {
                return new Filter[ 0 ];
            }

            if(filters.GetType() == typeof(Filter[]))
            {
                return(Filter[])filters;
            }

            List<Filter> filtersList = new List<Filter>();

            for(int i = 0; i < filters.Length; i++)
            {
                // Nested arrays are unpacked: a Filter[] is added whole, any other array is walked
                // element by element.
                Array array = filters[ i ] as Array;

                if(array != null)
                {
                    Filter[] filterArray = array as Filter[];

                    if(filterArray != null)
                    {
                        filtersList.AddRange(filterArray);
                    }
                    else
                    {
                        foreach(object o in array)
                        {
                            // Each element is passed as a single object, so it is wrapped as a
                            // one-element list and goes through the same conversion rules,
                            // recursing into deeper arrays.
                            filtersList.AddRange(GetFiltersFromParams(o));
                        }
                    }
                }
                else
                {
                    if(filters[ i ] is string)
                    {
                        string sFilter = ((string)filters[ i ]).TrimEnd(null);

                        // A blank or whitespace-only string is skipped silently here, whereas the
                        // NameFilter constructor would throw on it.
                        if(sFilter.Length != 0)
                        {
                            filtersList.Add(new NameFilter(sFilter));
                        }
                    }
                    else if(filters[ i ] is FileAttributes)
                    {
                        // The AttributeFilter built here gets the default file-only scope.
                        filtersList.Add(new AttributeFilter((FileAttributes)filters[ i ]));
                    }
                    else if(filters[ i ] is Filter)
                    {
                        filtersList.Add((Filter)filters[ i ]);
                    }
                    else
                    {
                        // Also reached for a null element, since null passes none of the type
                        // tests above.
                        throw new ArgumentException("The filter parameter array contains an unrecognized type.", "filters");
                    }
                }
            }

            return filtersList.ToArray();
        }

        /// <summary>
        /// Logical OR over the filters that apply to the item's kind. For a folder tested against
        /// only a file-scoped NameFilter("*.txt"), no filter applies and the result is true; for a
        /// file "a.doc" the filter applies and fails, so the result is false. An empty array also
        /// gives true.
        /// </summary>
        public static bool IsItemMatchingOne(FileSystemItem item, Filter[] filters)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            if(filters == null)
                throw new ArgumentNullException("filters");

            bool isAnyFilterApplicable = false;

            foreach(Filter filter in filters)
            {
                if(filter.IsItemInScope(item)) // respect the filter's scope
                {
                    isAnyFilterApplicable = true;

                    if(filter.IsItemMatching(item))
                    {
                        return true; // found a match, no need to test the other filters
                    }
                }
            }

            // the item matches if no filter are applicable but it does not if there's
            // at least one non matching applicable filter
            return !isAnyFilterApplicable;
        }

        /// <summary>
        /// Three-valued OR: the first Accept returns at once, otherwise Reject if any filter
        /// rejected, otherwise NotApplicable, which is also the result for an empty array. Scope is
        /// judged against applicableScope rather than against the item's kind.
        /// </summary>
        public static FilterResult IsItemMatchingOne(FileSystemItem item, FilterScope applicableScope, Filter[] filters)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            if(filters == null)
                throw new ArgumentNullException("filters");

            FilterResult result = FilterResult.NotApplicable;

            foreach(Filter filter in filters)
            {
                switch(filter.IsItemMatching(item, applicableScope))
                {
                    case FilterResult.Accept:
                        return FilterResult.Accept; // found an accepting filter, no need to test the other filters

                    case FilterResult.Reject:
                        result = FilterResult.Reject;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Logical AND over the filters that apply to the item's kind: the first applicable filter
        /// that fails gives false. An empty array, or one whose filters all fall out of scope,
        /// gives true.
        /// </summary>
        public static bool IsItemMatchingAll(FileSystemItem item, Filter[] filters)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            if(filters == null)
                throw new ArgumentNullException("filters");

            foreach(Filter filter in filters)
            {
                // respect the filter's scope
                if(filter.IsItemInScope(item))
                {
                    if(!filter.IsItemMatching(item))
                    {
                        return false; // found a non matching filter, no need to test the other filters
                    }
                }
            }

            // all filters match or are not applicable
            return true;
        }

        /// <summary>
        /// Three-valued AND: the first Reject returns at once, otherwise Accept if any filter
        /// accepted, otherwise NotApplicable.
        /// </summary>
        public static FilterResult IsItemMatchingAll(FileSystemItem item, FilterScope applicableScope, Filter[] filters)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            if(filters == null)
                throw new ArgumentNullException("filters");

            FilterResult result = FilterResult.NotApplicable;

            foreach(Filter filter in filters)
            {
                switch(filter.IsItemMatching(item, applicableScope))
                {
                    case FilterResult.Reject:
                        return FilterResult.Reject; // found a rejecting filter, no need to test the other filters

                    case FilterResult.Accept:
                        result = FilterResult.Accept;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Compares scopes by shared bits only: a File-scoped filter asked with applicableScope
        /// Folder gives NotApplicable without running the test, while one scoped File | Recurse
        /// asked with Recurse is evaluated. The item's own kind is not checked here.
        /// </summary>
        public virtual FilterResult IsItemMatching(FileSystemItem item, FilterScope applicableScope)
        {
            if((Scope & applicableScope) == 0)
            {
                return FilterResult.NotApplicable;
            }

            if(IsItemMatching(item))
            {
                return FilterResult.Accept;
            }

            return FilterResult.Reject;
        }

        /// <summary>
        /// Uses the virtual Scope, so a composite filter counts as in scope when any of its
        /// children covers the item's kind.
        /// </summary>
        protected bool IsItemInScope(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            if(item is AbstractFile)
                return (Scope & FilterScope.File) == FilterScope.File;
            else if(item is AbstractFolder)
                return (Scope & FilterScope.Folder) == FilterScope.Folder;

            // Items that are neither AbstractFile nor AbstractFolder are out of scope for every
            // filter, so the bool helpers skip them.
            return false;
        }
    }

    /// <summary>
    /// Matches when every child filter that applies to the item matches; children keep their own
    /// scopes.
    /// </summary>
    public class AndFilter : Filter
    {
        /// <summary>
        /// The getter returns the union of the children's scopes, so the scope passed to the base
        /// constructor is never consulted.
        /// </summary>
        public override FilterScope Scope
        {
            get
            {
                FilterScope combinedScope = 0;

                // saturate (an AndFilter must be created with at least two filters)
                foreach(Filter filter in m_filters)
                {
                    combinedScope |= filter.Scope;
                }

                return combinedScope;
            }

            // Overwrites every child's scope with the same value, so the children's individual
            // scopes are lost.
            set
            {
                foreach(Filter filter in m_filters)
                {
                    filter.Scope = value;
                }
            }
        }

        /// <summary>
        /// Exposes the internal array itself.
        /// </summary>
        public IEnumerable Filters
        {
            get
            {
                return m_filters;
            }
        }

        private Filter[] m_filters;

        /// <summary>
        /// Arguments go through GetFiltersFromParams, so strings and FileAttributes become
        /// NameFilter and AttributeFilter.
        /// </summary>
        public AndFilter(params object[] filters)
            : base(FilterScope.All)
        {
            m_filters = GetFiltersFromParams(filters);

            // The count is taken after flattening, so AndFilter("*.a", "  ") fails because the
            // blank string is dropped.
            if(m_filters.Length < 2)
            {
                ThrowException.ThrowArgumentOutOfRangeException("filters", m_filters.Length, "An AndFilter requires at least two filters.");
            }
        }

        /// <summary>
        /// Children out of scope for the item are skipped, and if none applies the result is true.
        /// </summary>
        public override bool IsItemMatching(FileSystemItem item)
        {
            return IsItemMatchingAll(item, m_filters);
        }

        // Each filter answers within its own scope, as in a list of filters.
        public override FilterResult IsItemMatching(FileSystemItem item, FilterScope applicableScope)
        {
            return IsItemMatchingAll(item, applicableScope, m_filters);
        }
    }

    /// <summary>
    /// Matches an item that has at least one of the given attribute bits, not necessarily all of
    /// them.
    /// </summary>
    public class AttributeFilter : Filter
    {
        private FileAttributes m_attributes;

        public FileAttributes Attributes
        {
            get
            {
                return m_attributes;
            }
        }

        public AttributeFilter(FileAttributes attributes)
            : this(attributes, FilterScope.File)
        {
        }

        public AttributeFilter(FileAttributes attributes, FilterScope scope)
            : base(scope)
        {
            m_attributes = attributes;
        }

        public override bool IsItemMatching(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            // For Attributes Hidden | System, a file that is only Hidden matches; an
            // AttributeFilter built with no bits never matches.
            return (item.Attributes & Attributes) != 0;
        }
    }

    /// <summary>
    /// Matches items whose reparse point tags, masked by Mask, equal ExpectedResult.
    /// </summary>
    public class ReparsePointTagsFilter : Filter
    {
        /// <summary>
        /// Public, static and writable, so changing it affects later filters built by the
        /// constructors that take no scope.
        /// </summary>
        public static FilterScope DefaultScope = FilterScope.File | FilterScope.Folder | FilterScope.Recurse;

        private ReparsePointTags m_mask;
        private ReparsePointTags m_expectedResult;

        /// <summary>
        /// Mask ReparseTagNameSurrogate with expected None accepts items that lack that tag,
        /// including items that are not reparse points at all, since they report None.
        /// </summary>
        public ReparsePointTagsFilter()
            : this(ReparsePointTags.ReparseTagNameSurrogate, ReparsePointTags.None, DefaultScope)
        {
        }

        public ReparsePointTagsFilter(FilterScope scope)
            : this(ReparsePointTags.ReparseTagNameSurrogate, ReparsePointTags.None, scope)
        {
        }

        /// <summary>
        /// An expected result equal to the mask means every bit of the mask must be set in the
        /// item's tags.
        /// </summary>
        public ReparsePointTagsFilter(ReparsePointTags reparsePointTagMask)
            : this(reparsePointTagMask, reparsePointTagMask, DefaultScope)
        {
        }

        public ReparsePointTagsFilter(ReparsePointTags reparsePointTagMask, ReparsePointTags expectedResult)
            : this(reparsePointTagMask, expectedResult, DefaultScope)
        {
        }

        public ReparsePointTagsFilter(ReparsePointTags reparsePointTagMask, ReparsePointTags expectedResult, FilterScope scope)
            : base(scope)
        {
            this.m_mask = reparsePointTagMask;
            this.m_expectedResult = expectedResult;
        }


        public ReparsePointTags Mask
        {
            get
            {
                return m_mask;
            }
            set
            {
                m_mask = value;
            }
        }

        public ReparsePointTags ExpectedResult
        {
            get
            {
                return m_expectedResult;
            }
            set
            {
                m_expectedResult = value;
            }
        }

        public override bool IsItemMatching(FileSystemItem item)
        {
            return ApplyReparsePointTagMask(ObtainReparsePointTags(item));
        }

        /// <summary>
        /// Returns None unless the item has the ReparsePoint attribute and is a DiskFile or
        /// DiskFolder; other item types never report tags.
        /// </summary>
        protected virtual ReparsePointTags ObtainReparsePointTags(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            FileAttributes attributes = item.Attributes;
            DiskFile diskFile;
            DiskFolder diskFolder;

            ReparsePointTags reparsePoint = ReparsePointTags.None;

            if((attributes & FileAttributes.ReparsePoint) != 0)
            {
                if((diskFile = item as DiskFile) != null)
                {
                    reparsePoint = diskFile.ReparsePointTags;
                }
                else if((diskFolder = item as DiskFolder) != null)
                {
                    reparsePoint = diskFolder.ReparsePointTags;
                }
            }

            return reparsePoint;
        }

        /// <summary>
        /// Example: with mask ReparseTagNameSurrogate and expected None, tags that include that bit
        /// give a nonzero masked value and fail.
        /// </summary>
        protected virtual bool ApplyReparsePointTagMask(ReparsePointTags reparsePointTags)
        {
            return ((reparsePointTags & m_mask) == m_expectedResult);
        }
    }

    /// <summary>
    /// Matches items whose selected timestamps all lie between MinDateTime and MaxDateTime, both
    /// ends included.
    /// </summary>
    public class DateTimeFilter : Filter
    {
        [Flags]
        public enum ApplicableDateTime
        {
            Creation   = 1,
            LastWrite  = 2,
            LastAccess = 4,
            /// <summary>
            /// All is the union of the three flags above.
            /// </summary>
            All        = 7
        }

        public DateTime MinDateTime
        {
            get
            {
                return m_minValue;
            }
        }

        public DateTime MaxDateTime
        {
            get
            {
                return m_maxValue;
            }
        }

        public ApplicableDateTime ApplicableDateTimes
        {
            get
            {
                return m_applicableDateTimes;
            }
        }

        DateTime m_minValue;
        DateTime m_maxValue;
        ApplicableDateTime m_applicableDateTimes;

        /// <summary>
        /// Defaults check only the last write time and apply to files only.
        /// </summary>
        public DateTimeFilter(DateTime minValue, DateTime maxValue)
            : this(minValue, maxValue, ApplicableDateTime.LastWrite, FilterScope.File)
        {
        }

        public DateTimeFilter(DateTime minValue, DateTime maxValue, ApplicableDateTime applicableDateTimes)
            : this(minValue, maxValue, applicableDateTimes, FilterScope.File)
        {
        }

        public DateTimeFilter(DateTime minValue, DateTime maxValue, FilterScope scope)
            : this(minValue, maxValue, ApplicableDateTime.LastWrite, scope)
        {
        }

        public DateTimeFilter(DateTime minValue, DateTime maxValue, ApplicableDateTime applicableDateTimes, FilterScope scope)
            : base(scope)
        {
            m_minValue = minValue;
            m_maxValue = maxValue;
            m_applicableDateTimes = applicableDateTimes;
        }

        /// <summary>
        /// Each selected timestamp is checked in turn, and the first one outside the range rejects
        /// the item. If no flag is selected the item always matches, and if MinDateTime is later
        /// than MaxDateTime any check that runs fails.
        /// </summary>
        public override bool IsItemMatching(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            if((ApplicableDateTimes & ApplicableDateTime.Creation) != 0)
            {
                if(DateTime.Compare(item.CreationDateTime, m_minValue) < 0 || DateTime.Compare(item.CreationDateTime, m_maxValue) > 0)
                    return false;
            }

            if((ApplicableDateTimes & ApplicableDateTime.LastAccess) != 0)
            {
                if(DateTime.Compare(item.LastAccessDateTime, m_minValue) < 0 || DateTime.Compare(item.LastAccessDateTime, m_maxValue) > 0)
                    return false;
            }

            if((ApplicableDateTimes & ApplicableDateTime.LastWrite) != 0)
            {
                if(DateTime.Compare(item.LastWriteDateTime, m_minValue) < 0 || DateTime.Compare(item.LastWriteDateTime, m_maxValue) > 0)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Matches an item whose Name fits any of its wildcard masks.
    /// </summary>
    public class NameFilter : Filter
    {
        public IEnumerable Masks
        {
            get
            {
                return m_masks;
            }
        }

        public bool CaseSensitive
        {
            get
            {
                return m_caseSensitive;
            }
        }

        private string[] m_masks;
        private bool m_caseSensitive;

        public NameFilter(string mask)
            : this(mask, FilterScope.File)
        {
        }

        public NameFilter(string mask, FilterScope scope)
            : base(scope)
        {
            if(mask == null)
                throw new ArgumentNullException("mask");

            // Only trailing whitespace is removed, so leading spaces stay part of the mask.
            mask = mask.TrimEnd(null);

            if(mask.Length == 0)
                throw new ArgumentException("The mask is an empty string, or contains only whitespace.", "mask");

            // Masks apply to the item's name only, so a DirectorySeparatorChar is rejected.
            if(mask.IndexOf(Path.DirectorySeparatorChar) != -1)
                throw new ArgumentException("The mask contains a path.", "mask");

            // is the mask case-sensitive?
            if(mask.StartsWith(">"))
            {
                m_caseSensitive = true;
                mask = mask.Remove(0, 1);
            }

            // A leading ">" has already been removed and made all masks case-sensitive. Example:
            // ">*.TXT|*.LOG" gives the case-sensitive masks "*.TXT" and "*.LOG".
            m_masks = mask.Split('|');
        }

        /// <summary>
        /// Returns true at the first mask that FileMatching.MatchName accepts for the item's name.
        /// </summary>
        public override bool IsItemMatching(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            foreach(string mask in this.Masks)
            {
                if(FileMatching.MatchName(item.Name, mask, this.CaseSensitive))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Inverts one wrapped filter and shares that filter's scope.
    /// </summary>
    public class NotFilter : Filter
    {
        /// <summary>
        /// Reads and writes the wrapped filter's scope, so the scope passed to the base constructor
        /// is not used.
        /// </summary>
        public override FilterScope Scope
        {
            get
            {
                return m_filter.Scope;
            }

            set
            {
                m_filter.Scope = value;
            }
        }

        public Filter Filter
        {
            get
            {
                return m_filter;
            }
        }

        private Filter m_filter;

        /// <summary>
        /// The cast makes this call the object overload, which does the conversion.
        /// </summary>
        public NotFilter(Filter filter)
            : this((object)filter)
        {
        }

        /// <summary>
        /// Accepts any value GetFiltersFromParams understands, such as a mask string or
        /// FileAttributes, and requires it to produce exactly one filter.
        /// </summary>
        public NotFilter(object filter)
            : base(FilterScope.All)
        {
            if(filter == null)
                throw new ArgumentNullException("filter");

            if(filter is Array && ((Array)filter).Length != 1)
                throw new ArgumentException("A NotFilter must be created with only one filter.", "filter");

            // this is so we can use the GetFiltersFromParams method to transform the filter to a filter,
            // else you could have an object representing a string and it would be accepted
            Filter[] filters = GetFiltersFromParams(filter);

            // Catches inputs that pass the array check but yield zero or several filters, such as
            // a blank string or a one-element array holding a two-element array.
            if(filters.Length != 1)
                throw new ArgumentException("A NotFilter must be created with only one filter.", "filter");

            m_filter = filters[ 0 ];
        }

        /// <summary>
        /// Negates the raw test only. The inherited two-argument overload still returns
        /// NotApplicable when the wrapped filter's scope does not overlap, and returns Accept when
        /// the wrapped filter does not match.
        /// </summary>
        public override bool IsItemMatching(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            return !m_filter.IsItemMatching(item);
        }
    }

    /// <summary>
    /// Matches when any child filter that applies to the item matches; if no child applies, the
    /// item matches too.
    /// </summary>
    public class OrFilter : Filter
    {
        public override FilterScope Scope
        {
            get
            {
                FilterScope combinedScope = 0;

                // saturate (an OrFilter must be created with at least two filters)
                foreach(Filter filter in m_filters)
                {
                    combinedScope |= filter.Scope;
                }

                return combinedScope;
            }

            set
            {
                foreach(Filter filter in m_filters)
                {
                    filter.Scope = value;
                }
            }
        }

        public IEnumerable Filters
        {
            get
            {
                return m_filters;
            }
        }

        private Filter[] m_filters;

        /// <summary>
        /// Same flattening and two-filter minimum as AndFilter.
        /// </summary>
        public OrFilter(params object[] filters)
            : base(FilterScope.All)
        {
            m_filters = GetFiltersFromParams(filters);

            if(m_filters.Length < 2)
            {
                ThrowException.ThrowArgumentOutOfRangeException("filters", m_filters.Length, "An OrFilter requires at least two filters.");
            }
        }

        public override bool IsItemMatching(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            return IsItemMatchingOne(item, m_filters);
        }

        // Each filter answers within its own scope.
        public override FilterResult IsItemMatching(FileSystemItem item, FilterScope applicableScope)
        {
            return IsItemMatchingOne(item, applicableScope, m_filters);
        }
    }

    /// <summary>
    /// Matches files whose Size lies between MinSize and MaxSize, both ends included; its scope is
    /// always File.
    /// </summary>
    public class SizeFilter : Filter
    {
        public long MinSize
        {
            get
            {
                return m_minSize;
            }
        }

        public long MaxSize
        {
            get
            {
                return m_maxSize;
            }
        }

        private long m_minSize;
        private long m_maxSize;

        public SizeFilter(long minSize, long maxSize)
            : base(FilterScope.File)
        {
            m_minSize = minSize;
            m_maxSize = maxSize;
        }

        public override bool IsItemMatching(FileSystemItem item)
        {
            if(item == null)
                throw new ArgumentNullException("item");

            // The cast to AbstractFile holds only for files; the file-only scope keeps the
            // scope-aware helpers from passing folders here.
            return ((AbstractFile)item).Size >= this.MinSize && ((AbstractFile)item).Size <= this.MaxSize;
        }
    }
}
