/*
 * Turns a mode code and a parameter string into a comparator, and publishes metadata for each
 * supported mode. The byOrderNumber and byFirstPrintTime modes are served by instances built once
 * per factory, one per direction, and reused on every call. byStatusTime gets a new comparator on
 * each call, because it is built from the parameter string. The mode list is also built once, in
 * the constructor. It takes each mode's code, name and default direction from a comparator.
 * byStatusTime's parameter schema is written out here instead of being read from the comparator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Services.Sorting.Comparators;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    public class SortingComparatorFactory : IOrderComparatorFactory
    {
        private readonly IReadOnlyList<SortModeInfo> _supportedSortModes;
        private readonly NoSortComparator _noSort = new NoSortComparator();
        /// <summary>
        /// These comparators hold only their direction, so each pair can serve every Create call.
        /// </summary>
        private readonly ByOrderNumberComparator _byOrderNumber = new ByOrderNumberComparator();
        private readonly ByOrderNumberComparator _byOrderNumberDesc = new ByOrderNumberComparator(SortDirection.Desc);
        private readonly ByFirstPrintTimeComparator _byFirstPrintTime = new ByFirstPrintTimeComparator();
        private readonly ByFirstPrintTimeComparator _byFirstPrintTimeDesc = new ByFirstPrintTimeComparator(SortDirection.Desc);

        public SortingComparatorFactory()
        {
            // The order of entries here is the order GetSupportedSortModes returns.
            _supportedSortModes = new SortModeInfo[]
            {
                CreateModeInfo(_noSort, Array.Empty<SortModeParamSchema>()),
                CreateModeInfo(_byOrderNumber, Array.Empty<SortModeParamSchema>()),
                CreateModeInfo(_byFirstPrintTime, Array.Empty<SortModeParamSchema>()),
                CreateByStatusTimeModeInfo(),
            };
        }

        /// <summary>
        /// An unknown or null mode code yields noSort rather than an error, so callers always get a
        /// usable comparator. Codes match ignoring case, as SortDefaults accepts them.
        /// </summary>
        public IOrderComparator Create(string sortOrderMode, string sortOrderParams)
        {
            // Lowercasing with the invariant culture sends "ByOrderNumber" and "BYORDERNUMBER" to
            // the same case; a null mode becomes null here and falls to default.
            switch (sortOrderMode?.ToLowerInvariant())
            {
                case "nosort":
                    return _noSort;
                case "byordernumber":
                    // Only a Desc result from ParseDirection picks the descending instance; any
                    // other result gives ascending.
                    return SortDefaults.ParseDirection(sortOrderParams) == SortDirection.Desc ? _byOrderNumberDesc : _byOrderNumber;
                case "byfirstprinttime":
                    return SortDefaults.ParseDirection(sortOrderParams) == SortDirection.Desc ? _byFirstPrintTimeDesc : _byFirstPrintTime;
                case "bystatustime":
                    // Built per call from the parameters instead of cached, so two calls never
                    // share a comparator.
                    return new ByStatusTimeComparator(sortOrderParams);
                default:
                    return _noSort;
            }
        }

        /// <summary>
        /// Returns the list built in the constructor, with the same objects on every call, so a
        /// change a caller makes to a SortModeInfo is seen by later callers.
        /// </summary>
        public IReadOnlyList<SortModeInfo> GetSupportedSortModes()
        {
            return _supportedSortModes;
        }

        /// <summary>
        /// The default direction becomes the lowercased enum name, so SortDirection.Asc becomes
        /// "asc", and a null direction stays null. Each schema entry is copied into a new
        /// descriptor, and AllowedValues is copied into a new list.
        /// </summary>
        private static SortModeInfo CreateModeInfo(IOrderComparator comparator, IReadOnlyList<SortModeParamSchema> paramSchema)
        {
            return new SortModeInfo
            {
                Code = comparator.ModeCode,
                Name = comparator.ModeName,
                DefaultDirection = comparator.DefaultDirection?.ToString().ToLowerInvariant(),
                ParamSchema = paramSchema.ConvertAll(p => new SortModeParamDescriptor
                {
                    Code = p.Code,
                    Name = p.Name,
                    Type = p.Type,
                    AllowedValues = p.AllowedValues?.ToList(),
                    DefaultValue = p.DefaultValue?.ToString()
                })
            };
        }

        private static SortModeInfo CreateByStatusTimeModeInfo()
        {
            // The "{}" comparator is built only to read its code, name and default direction.
            var comparator = new ByStatusTimeComparator("{}");
            return new SortModeInfo
            {
                Code = comparator.ModeCode,
                Name = comparator.ModeName,
                DefaultDirection = comparator.DefaultDirection?.ToString().ToLowerInvariant(),
                ParamSchema = new List<SortModeParamDescriptor>
                {
                    new SortModeParamDescriptor
                    {
                        // This schema is written here rather than read from the comparator's
                        // ParamSchema, so a change to the parameters the comparator accepts needs
                        // a matching change here.
                        Code = "statusOrder",
                        Name = "Status order",
                        Type = "sortable-list",
                        AllowedValues = ByStatusTimeComparator.StatusOrderOptions,
                        DefaultValue = ByStatusTimeComparator.DefaultStatusOrderJson
                    }
                }
            };
        }
    }

    internal static class ListExtensions
    {
        /// <summary>
        /// Keeps the count and order of the input, preallocates that capacity, and returns a new
        /// list each time; an empty input gives an empty list, and a null input throws when Count
        /// is read.
        /// </summary>
        public static List<TOut> ConvertAll<TIn, TOut>(this IReadOnlyList<TIn> list, Func<TIn, TOut> converter)
        {
            var result = new List<TOut>(list.Count);
            foreach (var item in list)
                result.Add(converter(item));
            return result;
        }
    }
}
