/*
 * A light description of a subject for lists: a required id, a name that defaults to empty, and an
 * archive directory that may be null. ToString returns the name for display.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
    public sealed class SubjectInfo
    {
        public SubjectInfo(string id, string name, string occupiedArchiveDirectory = null)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name ?? string.Empty;
            OccupiedArchiveDirectory = occupiedArchiveDirectory;
        }

        public string OccupiedArchiveDirectory { get; }
        public string Id { get; }
        public string Name { get; }

        public override string ToString()
            => Name;
    }
}
