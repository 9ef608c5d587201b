/*
 * Holds a named price profile whose CustomPrices map overrides item prices by code, optionally
 * narrowed by item name. Name, Versicherungsart and HideGebueh raise change notifications through
 * SetProperty. CustomPrices is a plain dictionary that SetCustomPrice writes and GetCustomPrice
 * reads, both using the same key scheme.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models
{
    public class PriceProfileModel : ObservableObject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _versicherungsart = string.Empty;
        public string Versicherungsart
        {
            get => _versicherungsart;
            set => SetProperty(ref _versicherungsart, value);
        }

        private bool _hideGebueh = false;
        public bool HideGebueh
        {
            get => _hideGebueh;
            set => SetProperty(ref _hideGebueh, value);
        }

        /// <summary>
        /// Keys are either the trimmed code alone or "code|name"; setting price 45 for code "1.1"
        /// and name "A" stores 45 under both "1.1|A" and "1.1".
        /// </summary>
        public Dictionary<string, decimal> CustomPrices { get; set; } = new();

        /// <summary>
        /// Looks up the combined code-and-name key first and falls back to the code-only key, so a
        /// name with no entry of its own gets the price held under the code alone, which every
        /// SetCustomPrice for that code overwrites; returns null for a null or empty map or when
        /// neither key exists.
        /// </summary>
        public decimal? GetCustomPrice(string ziffer, string? name = null)
        {
            if (CustomPrices == null || CustomPrices.Count == 0)
                return null;

            string normZiffer = (ziffer ?? string.Empty).Trim();
            string normName = (name ?? string.Empty).Trim();

            // 1. Try exact match on Code + Name
            if (!string.IsNullOrEmpty(normName) && CustomPrices.TryGetValue($"{normZiffer}|{normName}", out var priceName))
            {
                return priceName;
            }

            // 2. Try matching only Code key (which we also populate for quick code-based lookups)
            if (!string.IsNullOrEmpty(normZiffer) && CustomPrices.TryGetValue(normZiffer, out var priceZiffer))
            {
                return priceZiffer;
            }

            return null;
        }

        public void SetCustomPrice(string ziffer, string? name, decimal? price)
        {
            if (CustomPrices == null)
                CustomPrices = new Dictionary<string, decimal>();

            string normZiffer = (ziffer ?? string.Empty).Trim();
            string normName = (name ?? string.Empty).Trim();
            string keyBoth = $"{normZiffer}|{normName}";

            if (price.HasValue)
            {
                if (!string.IsNullOrEmpty(normName))
                {
                    CustomPrices[keyBoth] = price.Value;
                }

                if (!string.IsNullOrEmpty(normZiffer))
                {
                    CustomPrices[normZiffer] = price.Value;
                }
            }
            else
            {
                // Clearing removes the combined key and the code-only key; combined keys stored
                // for other names under the same code stay in the map.
                CustomPrices.Remove(keyBoth);
                if (!string.IsNullOrEmpty(normZiffer))
                {
                    CustomPrices.Remove(normZiffer);
                }
            }
        }
    }
}
