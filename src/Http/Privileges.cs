using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// The privileges that this client has as a signed in user.
    /// </summary>
    public struct Privileges
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Privileges" /> struct.
        /// </summary>
        /// <param name="privileges">The privileges to check from.</param>
        /// <param name="linksOnly">The fallback value, if the privileges are not found.</param>
        public Privileges(ICollection<string> privileges, bool linksOnly)
        {
            // A null collection means no privilege list was supplied; every flag then takes the
            // linksOnly value, so true shows all links and false hides them.
            if(privileges == null)
            {
                CanDownload = linksOnly;
                CanModify = linksOnly;
                CanUpload = linksOnly;
                CanView = linksOnly;
                return;
            }
            // Each flag needs an exact match of its privilege name under the collection's own
            // comparison; unknown entries are ignored and duplicates change nothing.
            CanDownload = privileges.Contains("DownloadFiles");
            CanModify = privileges.Contains("ModifyFiles");
            CanUpload = privileges.Contains("UploadFiles");
            CanView = privileges.Contains("ViewMetadata");
        }

        /// <summary>
        /// Gets a value indicating whether the client can download files.
        /// </summary>
        public bool CanDownload
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether the client can delete and/or update properties on files.
        /// </summary>
        public bool CanModify
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether the client can upload files.
        /// </summary>
        public bool CanUpload
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether the client can list available files.
        /// </summary>
        public bool CanView
        {
            get;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        /// <c>true</c> if the specified object is equal to the current object; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // A boxed Privileges or a nullable holding one passes this test; null and any other
            // type are never equal.
            if (!(obj is Privileges))
            {
                return false;
            }

            var other = (Privileges)obj;
            // Equality covers only the four flags, so two instances built from different lists
            // with the same flags compare equal.
            return CanDownload == other.CanDownload
                && CanModify == other.CanModify
                && CanUpload == other.CanUpload
                && CanView == other.CanView;
        }

        /// <summary>
        /// Returns a hash code.
        /// </summary>
        /// <returns>
        /// An <see cref="int" /> representing the hash code for this object.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash mixes the flags in a fixed order; multiplication wraps in unchecked
            // arithmetic, so overflow does not throw. Keep it over the same four flags as Equals.
            var hashCode = 70688984;
            hashCode = (hashCode * -1521134295) + CanDownload.GetHashCode();
            hashCode = (hashCode * -1521134295) + CanModify.GetHashCode();
            hashCode = (hashCode * -1521134295) + CanUpload.GetHashCode();
            hashCode = (hashCode * -1521134295) + CanView.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="privileges1">First Privileges Object.</param>
        /// <param name="privileges2">Second Privileges Object.</param>
        /// <returns>If the privileges are the same.</returns>
        public static bool operator ==(Privileges privileges1, Privileges privileges2)
        {
            // Both operators go through Equals, so they cannot disagree with it or with each
            // other.
            return privileges1.Equals(privileges2);
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="privileges1">First Privileges Object.</param>
        /// <param name="privileges2">Second Privileges Object.</param>
        /// <returns>If the privileges are different.</returns>
        public static bool operator !=(Privileges privileges1, Privileges privileges2)
        {
            return !privileges1.Equals(privileges2);
        }

    }
}
