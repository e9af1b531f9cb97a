#pragma warning disable 675

using Aldetix.SecurityTokenManager.Exceptions;
using System.Collections.Concurrent;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace Aldetix.SecurityTokenManager {
  /// <summary>
  /// Purge principals from token cache
  /// </summary>
  public enum PurgeType {
    /// <summary>
    /// Remove all entries from token cache
    /// </summary>
    PurgeAll,
    /// <summary>
    /// Remove only expired entries that are ready to expire
    /// </summary>
    PurgeExpired
  }
}
#pragma warning restore 675
