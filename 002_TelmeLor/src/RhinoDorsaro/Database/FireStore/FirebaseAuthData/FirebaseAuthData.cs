/*
 * Mutable holder grouping an id token, refresh token, expiration time and account id.
 */
using System;

namespace TelmeLor.Database
{
    public class FirebaseAuthData
    {
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpirationTime { get; set; }
        public string AccountId { get; set;  }

        /// <summary>
        /// Leaves all three strings null and ExpirationTime at DateTime.MinValue until set.
        /// </summary>
        public FirebaseAuthData() { }
    }
}
