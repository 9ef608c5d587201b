/*
 * Holds one preview page of RezeptItem entries and derives paging flags and a label from
 * PageNumber and TotalPages.
 */
using System.Collections.Generic;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public class RezeptPreviewPageModel
    {
        public int PageNumber { get; set; }
        public int TotalPages { get; set; }
        public List<RezeptItem> Items { get; set; } = new();

        public bool HasMultiplePages => TotalPages > 1;
        /// <summary>
        /// PageNumber counts from 1, so page 3 of 3 has no next page.
        /// </summary>
        public bool HasNextPage => PageNumber < TotalPages;
        /// <summary>
        /// Empty when TotalPages is 0 or 1.
        /// </summary>
        public string PageLabel => TotalPages <= 1
            ? string.Empty
            : $"Blatt {PageNumber} von {TotalPages}";
    }
}
