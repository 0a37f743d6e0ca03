/*
 * Aggregates per-item check results into report-wide figures. Each CheckItem carries a state and
 * file counts, and CheckReport derives totals, a whole-number percentage, a problem count, a
 * repairability flag and a fix count by summing or scanning Items on every read. The disk-space
 * answer is delegated to the optional install plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ALLELIN.Core
{
    public sealed class CheckItem
    {
        public string Key;
        public string FileLabel;
        public string Icon;
        public string Group;
        public ItemState State;
        public bool Repairable;
        public int Total;
        public int Good;
        public int Fixable;
    }

    public sealed class CheckReport
    {
        public ALLELIN.Core.Install.OwnFolder Folder;
        public ALLELIN.Core.Install.InstallPlan Plan;
        public List<CheckItem> Items = new List<CheckItem>();

        public int TotalFiles { get { return Items.Sum(delegate(CheckItem i) { return i.Total; }); } }

        public int GoodFiles { get { return Items.Sum(delegate(CheckItem i) { return i.Good; }); } }

        public int Percent
        {
            get
            {
                // Rounds down and returns 0 when there are no files, so nothing divides by zero.
                // For example, Good 2 of Total 3 gives floor(66.67) = 66.
                return TotalFiles == 0 ? 0 : (int)Math.Floor(100.0 * GoodFiles / TotalFiles);
            }
        }

        public int Problems
        {
            get
            {
                // Counts items, not files: one Bad item with many broken files adds one. Wait and
                // Ok items are never problems.
                return Items.Count(delegate(CheckItem i) {
                    return i.State == ItemState.Bad || i.State == ItemState.Missing;
                });
            }
        }

        public bool AnyUnrepairable
        {
            get
            {
                return Items.Any(delegate(CheckItem i) {
                    return (i.State == ItemState.Bad || i.State == ItemState.Missing) && !i.Repairable;
                });
            }
        }

        public int FixCount { get { return Items.Sum(delegate(CheckItem i) { return i.Fixable; }); } }

        /// <summary>
        /// With no plan attached, space is treated as sufficient.
        /// </summary>
        public bool EnoughSpace { get { return Plan == null || Plan.EnoughSpace; } }
    }

    public enum ItemState { Wait, Ok, Missing, Bad }
}
