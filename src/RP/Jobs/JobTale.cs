using System;
using UnityEngine;

namespace RP.Jobs {
    // A reason for an errand, in the words of the person who gives it, and the errands it fits.
    public sealed class JobTale
    {
        public string Id = "";
        public JobKind Kind;
        public string[] Roles = Array.Empty<string>();   // Empty = any of them.
        public string[] Items = Array.Empty<string>();   // Empty = any of them (the letter and the parcel).
        public string When = "";                        // A watch: night or day; empty is night.
        public string Carry = "";                       // What a take-to is carried in: Letter or Sack. Else empty.
        public string Offer = "";
        public string Title = "";
        public string About = "";
        public string Handover = "";
        public string Thanks = "";
        /// <summary>
        /// Make only ever shortens the errand with this, and never for a watch.
        /// </summary>
        public int Days = -1;       // How long an errand stands for its giver, in days from taking it; -1 leaves the errand's own.

        public bool Fits(JobKind kind, string role, string item, string when)
        {
            if (Kind != kind) return false;
            if (Roles.Length != 0 && Array.IndexOf(Roles, role) < 0) return false;
            if (Items.Length != 0 && Array.IndexOf(Items, item) < 0) return false;
            // For a watch, an empty When on either side means night, so an untagged tale fits a
            // query for "night" and an empty query fits a night tale.
            return kind != JobKind.Watch || (When.Length == 0 ? "night" : When) == (string.IsNullOrEmpty(when) ? "night" : when);
        }
    }
}
