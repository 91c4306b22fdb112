/*
 * Groups the products of one solution with its version, directory and optional install date.
 */
using System;
using System.Collections.Generic;

namespace BRIRIBEX.Models
{
    public sealed class SolutionInfo
    {
        public string SolutionName { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Directory { get; set; } = string.Empty;

        public List<ProductInfo> Products { get; set; } = new();

        public DateTimeOffset? InstallDate { get; set; }

        /// <summary>
        /// For example, name "X" with version "2" gives "X 2", while a blank or whitespace version
        /// gives just the name.
        /// </summary>
        public string FullName
        {
            get
            {
                return string.IsNullOrWhiteSpace(Version)
                    ? SolutionName
                    : SolutionName + " " + Version;
            }
        }
    }
}
