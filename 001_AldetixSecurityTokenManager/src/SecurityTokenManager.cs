using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security.Tokens;
using Aldetix.SecurityTokenManager.Exceptions;

namespace Aldetix.SecurityTokenManager
{
	/// <summary>
	/// Class to create secure tokens for calling services that use a third party token provider.
	/// </summary>
	public class SecurityTokenManager
	{
		/// <summary>
		/// Default margin in minutes, replaced by the configured value in the constructor.
		/// </summary>
		private int _prematureExpires = 15;
		private string _stsImplementingClassName = null;

		/// <summary>
		/// The VANguard implementation
		/// </summary>
		private VANguardSTSClient _VANguardSTSClient = null;

		/// <summary>
		/// Hashtable to use as internal cache for <see cref="SecurityToken"/>s
		/// </summary>
		static readonly Hashtable _tokenCache = new Hashtable();

		/// <summary>
		/// Joins the parts of a cache key. No part holds a NUL character: appliesTo and the claims
		/// are sent in XML, where it cannot stand, and class names, issuer names and serial
		/// numbers never hold one.
		/// </summary>
		private const string CacheKeySeparator = "\0";

		/// <summary>
		/// Constructor
		/// </summary>
		public SecurityTokenManager()
		{
			try
			{
				_stsImplementingClassName =
					PropertiesFile.GetProperty("aldetix.SecurityTokenManager.impl_class",
						"Aldetix.SecurityTokenManager.VANguardSTSClient");
				string assemblyName =
					PropertiesFile.GetProperty("aldetix.SecurityTokenManager.impl_class_assembly",
                    Assembly.GetExecutingAssembly().GetName().Name);
				// Must be a plain integer; anything else throws and is wrapped as an
				// initialisation error.
				PrematureExpires = Convert.ToInt32(
					PropertiesFile.GetProperty("aldetix.SecurityTokenManager.minutes_before_expires",
					PrematureExpires.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);

				AssemblyName stsAssemblyName = new AssemblyName(assemblyName);
				// Assembly.Load takes a display name, so the configured value must name an
				// assembly that can be resolved, not a file path.
				Assembly assembly = Assembly.Load(stsAssemblyName);
				// Needs a public parameterless constructor; a type that is not found gives null
				// rather than an exception.
				object impl = assembly.CreateInstance(_stsImplementingClassName);
                if (impl == null)
                {
                    string errorMessage = string.Format(
                        "Implementing class [{0}] doesn't exist in Assembly [{1}].",
                        _stsImplementingClassName, assemblyName);
                    throw new STMException(errorMessage);
                }
				ImplementingClass = impl as ISTSClient;
				if (ImplementingClass == null)
				{
					string errorMessage =
                        string.Format(
                        "Implementing class [{0}] in Assembly [{1}] does not implement ISTSClient interface.",
                        _stsImplementingClassName, assemblyName);
					throw new STMException(errorMessage);
				}
				 // VANguard optimisation 
				 if(ImplementingClass is VANguardSTSClient)
					_VANguardSTSClient = ImplementingClass as VANguardSTSClient;
			}
			catch (Exception e)
			{
				// Every failure here, including the STMExceptions above, ends up wrapped in a new
				// STMException with this message.
				throw new STMException("Error initialising STS implementation.", e);
			}
		}

		/// <summary>
		/// Property defining how soon from the expiry date tokens are considered stale
		/// </summary>
		public int PrematureExpires
		{
			private get
			{
				return _prematureExpires;
			}
			set
			{
				Logger.Write("Setting premature expires to " + value.ToString(), Logger.TraceVerbose);
				_prematureExpires = value;
			}
		}

		/// <summary>
		/// Property to the ISTSClient object that issues the security tokens
		/// </summary>
		public ISTSClient ImplementingClass
		{
			get; private set;
		}


        /// <summary>
        /// Passes the act-as token and its name/value pairs on to the VANguard implementation, if that is the one in use
        /// </summary>
        /// <param name="actAsTokenstring">string : act-as token</param>
        /// <param name="nameValuePairs">name/value pairs for the act-as token</param>
        public void SetActAs(string actAsTokenstring, IDictionary<string, string> nameValuePairs)
        {
            // Ignored unless the configured implementation is VANguardSTSClient.
            if (_VANguardSTSClient != null)
                _VANguardSTSClient.SetActAs(actAsTokenstring, nameValuePairs);
        }
        
		/// <summary>
		/// Method to get requested type of Security Token
		/// </summary>
		/// <param name="appliesTo">string: Endpoint URL for the service to call</param>
		/// <param name="additionalClaims">string : Any additional claims to be provided to the token issuer e.g: OPM For VanGuard</param>
		/// <param name="initiatingPartyCertificate">X509Certificate2 object that loaded from a signer's certificate</param>
		/// <returns><see cref="SecurityToken"/></returns>
		public SecurityToken GetSecurityIdentityToken(string appliesTo, string additionalClaims,
			X509Certificate2 initiatingPartyCertificate)
		{
			Logger.Enter(Logger.TraceVerbose);
		    SecurityToken token = null;
		    try
			{
				// First check arguments
				if (string.IsNullOrEmpty(appliesTo))
				{
					// An empty appliesTo is also rejected with this exception type.
					throw new ArgumentNullException("appliesTo", "Endpoint value for appliesTo must be provided.");
				}

				if (initiatingPartyCertificate == null)
				{
					throw new ArgumentNullException("initiatingPartyCertificate",
						"X509Certificate for initiating party must be provided.");
				}
				token = getIdentityFromCache(appliesTo, additionalClaims, initiatingPartyCertificate);
			}
			catch (STMException)
			{
				// Argument and manager errors pass through unchanged; anything else is wrapped
				// below.
				throw;
			}
			catch (ArgumentNullException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new STMException("Error in obtaining security token", e);
			}
			Logger.Exit(Logger.TraceVerbose);
			return token;
		}

		/// <summary>
		/// Method to clear all obtained security tokens from cache OR to purge only <see cref="SecurityToken"/>s that have expired from cache.
		/// </summary>
		/// <param name="purgeType"><see cref="PurgeType"/> object</param>
		public void PurgeCache(PurgeType purgeType)
		{
			Logger.Enter(Logger.TraceVerbose);
			lock (_tokenCache) // lock the cache while we are purging
			{
				switch (purgeType)
				{
					case PurgeType.PurgeAll:
						_tokenCache.Clear();
						Logger.Write("Purged all tokens from cache.", Logger.TraceVerbose);
						break;
					case PurgeType.PurgeExpired:
						IList<Object> keysToRemove = new List<Object>();
						foreach (DictionaryEntry de in _tokenCache)
						{
							SecurityToken token = de.Value as SecurityToken;
							// A null entry would throw here; entries are only ever written by
							// updateCache with what Issue returns.
							if (token.IsExpired(PrematureExpires))
							{
								keysToRemove.Add(de.Key);
							}
						}

						// Removal happens in a second pass because a Hashtable cannot be changed
						// while it is being enumerated.
						foreach (Object keyToRemove in keysToRemove)
						{
							_tokenCache.Remove(keyToRemove);
						}
						Logger.Write("Purged [" + keysToRemove.Count + "] expired tokens from cache.", Logger.TraceVerbose);
						break;
				}
			}
			Logger.Exit(Logger.TraceVerbose);
		}

		/// <summary>
		/// Method to get a <see cref="SecurityToken"/> from authenticating service, and parse a response into token details, and cache the response 
		/// </summary>
		/// <param name="appliesTo">string: Endpoint URL for the service to call</param>
		/// <param name="additionalClaims">string : Any additional claims to be provided to the token issuer e.g: OPM For VanGuard</param>
		/// <param name="initiatingPartyCertificate">X509Certificate2 object that loaded from a signer's certificate</param>
		/// <returns><see cref="SecurityToken"/></returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "token")]
		private SecurityToken updateCache(String appliesTo, string additionalClaims, X509Certificate2 initiatingPartyCertificate)
		{
			Logger.Enter(Logger.TraceVerbose);
			// Issue runs while getIdentityFromCache holds the cache lock, so all other token
			// requests wait for this call to the service.
			SecurityToken token = ImplementingClass.Issue(appliesTo, additionalClaims, initiatingPartyCertificate);
            // This key must be built exactly as in getIdentityFromCache, or stored tokens will
            // never be found.
            _tokenCache[appliesTo + CacheKeySeparator + additionalClaims + CacheKeySeparator + _stsImplementingClassName + CacheKeySeparator + initiatingPartyCertificate.Issuer + CacheKeySeparator + initiatingPartyCertificate.GetSerialNumberString()] = token;
			Logger.Exit(Logger.TraceVerbose);
			return token;
		}

		/// <summary>
		/// Gets the token from internal cache if found. If not found it gets it from the service. 
		/// </summary>
		/// <param name="appliesTo">string: Endpoint URL for the service to call</param>
		/// <param name="additionalClaims">string : Any additional claims to be provided to the token issuer e.g: OPM For VanGuard</param>
		/// <param name="initiatingPartyCertificate">X509Certificate2 object that loaded from a signer's certificate</param>
		/// <returns><see cref="SecurityToken"/></returns>
		private SecurityToken getIdentityFromCache(String appliesTo, string additionalClaims, X509Certificate2 initiatingPartyCertificate)
		{
			Logger.Enter(Logger.TraceVerbose);
			// The parts are joined with a separator that none of them can hold, so "a"+"bc" and
			// "ab"+"c" give different keys.
			String cacheKey = appliesTo + CacheKeySeparator + additionalClaims + CacheKeySeparator + _stsImplementingClassName + CacheKeySeparator + initiatingPartyCertificate.Issuer + CacheKeySeparator + initiatingPartyCertificate.GetSerialNumberString();
            Logger.Write("Looking for token with cacheKey " + cacheKey, Logger.TraceVerbose);

			SecurityToken token = null;
			lock (_tokenCache)
			{
                // The expiry check and the refresh both run inside one lock, so two threads cannot
                // both re-issue the same key.
                if (!_tokenCache.ContainsKey(cacheKey) || ((SecurityToken)_tokenCache[cacheKey]).IsExpired(PrematureExpires))
				{
                    if (_tokenCache.ContainsKey(cacheKey))
					{
						Logger.Write("Cache Hit: Token retrieved from cache", Logger.TraceInfo);
                        token = (SecurityToken)_tokenCache[cacheKey];
						if (token.IsExpired(PrematureExpires))
						{
							Logger.Write("Cache Hit (Expired): Token retrieved from cache but had expired", Logger.TraceInfo);
							token = updateCache(appliesTo, additionalClaims, initiatingPartyCertificate);	
						}
					}
					else // Not in the cache either
					{
						Logger.Write("Cache Miss: Token retrieved from service", Logger.TraceInfo);
						token = updateCache(appliesTo, additionalClaims, initiatingPartyCertificate);
					}
				}
				else
				{
                    token = (SecurityToken)_tokenCache[cacheKey];
				}
			}
			Logger.Exit(Logger.TraceVerbose);
			return token;
		}
		
	}

}
