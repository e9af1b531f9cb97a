using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// An X509Certificate authority from the Auskey software, e.g. the root CA.
    /// </summary>
	[ComVisible(false)]
	public class AldetixPublicCertificate
	{
		#region Members
		private readonly X509Certificate2 _certificate;
		#endregion

		#region Constructor

		/// <summary>
		/// Primary constructor.
		/// </summary>
		/// <param name="certificate">Source certificate.</param>
		internal AldetixPublicCertificate(X509Certificate2 certificate)
		{
			// Stored as given, with no copy or null check; every accessor below dereferences it.
			_certificate = certificate;
		}

		#endregion

		#region Methods

		/// <summary>
		/// The default getter function.
		/// </summary>
		/// <returns>The X509 certificate authority from the keystore.</returns>
		public X509Certificate2 Certificate()
		{
			return _certificate;
		}

		/// <summary>
		/// Formats the X509Certificate number of the the authority.
		/// </summary>
		/// <returns>The Authority's Subject Distinguished Name.</returns>
		public string SubjectDn()
		{
			return _certificate.Subject;
		}

		/// <summary>
		/// Formats the X509Certificate number of who issued the certificate.
		/// </summary>
		/// <returns>The Authority's Issuer Distinguished Name.</returns>
		public string IssuerDn()
		{
            return _certificate.Issuer;
		}


		/// <summary>
		/// The name of the certificate, e.g. the root CA's name.
		/// </summary>
		/// <returns>The name of the certificate.</returns>
		public string Name()
		{
			// Passing false selects the subject's name rather than the issuer's.
			return _certificate.GetNameInfo(X509NameType.SimpleName, false);
		}

		#endregion
	}
}
