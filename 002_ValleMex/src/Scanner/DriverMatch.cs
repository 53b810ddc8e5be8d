/*
 * Holds one candidate driver found for a device: its date, version, promoted and repack flags, and
 * an id. It also defines the ranking order, so that sorting puts the preferred candidate first.
 * Aid plays no part in ordering or in ToString.
 */
using System;

namespace ValleMex.Scanner
{
    public class DriverMatch : IComparable
    {
        public string Date;
        public string Version;
        public bool Promoted;
        public bool Repack;
        public string Aid;

        public DriverMatch(string date, string version, bool promoted, bool repack, string aid)
        {
            Date = date;
            Version = version;
            Promoted = promoted;
            Repack = repack;
            Aid = aid;
        }

        public override string ToString()
        {
            return String.Format("{0} {1} {2} {3}", Date, Version, Promoted, Repack);
        }

        #region IComparable interface implementation.
        /// <summary>
        /// Ranks by Repack (true first), then Promoted (true first), then Date as a string in
        /// descending order, then Version by numeric parts in descending order. It returns 0 only
        /// when all four match, and obj must be a DriverMatch.
        /// </summary>
        Int32 IComparable.CompareTo(Object obj)
        {
            DriverMatch other = (DriverMatch)obj;

            // Swapping the operands turns bool's false-before-true order into true first; a repack
            // candidate against a non-repack one gets false.CompareTo(true) = -1.
            if (Repack != other.Repack)
            {
                // true before false
                return other.Repack.CompareTo(Repack);
            }

            if (Promoted != other.Promoted)
            {
                // true before false
                return other.Promoted.CompareTo(Promoted);
            }

            // Dates compare as plain strings, so descending order is newest first only if the date
            // format sorts lexically.
            if (Date != other.Date)
            {
                // date descending
                return other.Date.CompareTo(Date);
            }

            // For example, with "10.2" against "9.15", the majors 10 and 9 differ and give
            // 9.CompareTo(10) = -1, so 10.2 ranks first. A plain string comparison would put
            // "9.15" ahead.
            if (Version != other.Version)
            {
                int major, minor, build, revision;
                _stringToVersion(Version, out major, out minor, out build, out revision);

                int otherMajor, otherMinor, otherBuild, otherRevision;
                _stringToVersion(other.Version, out otherMajor, out otherMinor, out otherBuild, out otherRevision);
           
                if (major != otherMajor)
                {
                    return otherMajor.CompareTo(major);
                }

                if (minor != otherMinor)
                {
                    return otherMinor.CompareTo(minor);
                }

                if (build != otherBuild)
                {
                    return otherBuild.CompareTo(build);
                }

                // When all four numbers match but the strings differ, as with "1.0" and "1.0.0",
                // the string comparison below decides.
                if (revision != otherRevision)
                {
                    return otherRevision.CompareTo(revision);
                }

                // version descending
                return other.Version.CompareTo(Version);
            }

            // all properties matches && equals between both objects
            return 0;
        }

        /// <summary>
        /// Missing parts stay 0, parts past the fourth are ignored, and a non-numeric part becomes
        /// 0 because TryParse writes 0 on failure, so "2.a.7" gives 2, 0, 7, 0.
        /// </summary>
        private void _stringToVersion(String version, out int major, out int minor, out int build, out int revision)
        {
            // default every component to zero
            major = minor = build = revision = 0;

            // parse each component present in the version string

            String[] versions = version.Split('.');

            if (versions.Length > 0)
                Int32.TryParse(versions[0], out major);
            if (versions.Length > 1)
                Int32.TryParse(versions[1], out minor);
            if (versions.Length > 2)
                Int32.TryParse(versions[2], out build);
            if (versions.Length > 3)
                Int32.TryParse(versions[3], out revision);
        }
        #endregion IComparable interface implementation.
    }
}
