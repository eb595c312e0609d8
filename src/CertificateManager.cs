/*
 * Creates, issues, imports, exports, deletes and lists X.509 certificates, generates keys, builds
 * and signs certificate requests, and checks trust chains. Callers set shared instance fields
 * (store type, store content, password, key, validity and extension options) through setters or
 * the string settings in ExecuteCommandAsync, and then call an operation that reads them. Store
 * operations choose between NativeCertApi-backed stores and managed or file stores through
 * IsNativeApiUsed. Listing and chain methods replace the shared StringWriter output, write
 * tab-separated rows through the Write* helpers, which also raise listener events, and return the
 * collected text. Log drops messages above logLevel before forwarding the rest to the listener.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SshClient
{
	/// <summary>
	/// Setting names that ExecuteCommandAsync does not match go to
	/// ProtocolBase.ExecuteCommandAsync. The inherited lastError field decides whether native store
	/// enumeration keeps going.
	/// </summary>
	internal sealed class CertificateManager : ProtocolBase
	{
		/// <summary>
		/// Holds the delegate handed to NativeCertApi.N when stores are listed. Because a field
		/// holds it, the delegate stays reachable for as long as this object does. Only
		/// InitStoreEnumCallback assigns it, and the constructor calls that only when
		/// useInternalSecurityApi is false and Defaults.P() is true.
		/// </summary>
		private event NativeCertApi.StoreEnumCallback storeEnumCallback;

		internal bool IsNativeApiUsed()
		{
			// The native CryptoAPI path needs three things: Defaults.P() is true, afs is set,
			// and UseInternalSecurityApi is off. Each store and import method branches on this
			// check.
			return Defaults.P() && Defaults.afs && !this.UseInternalSecurityApi;
		}

		private void InitStoreEnumCallback()
		{
			this.storeEnumCallback = new NativeCertApi.StoreEnumCallback(this.OnStoreEnumerated);
		}

		/// <summary>
		/// Passes useInternalSecurityApi as false, so the native store path stays available when
		/// the other conditions in IsNativeApiUsed hold.
		/// </summary>
		internal CertificateManager(object events, object context)
			: this(events, context, false)
		{
		}

		/// <summary>
		/// The certificate that most operations read, replace or export. DeleteCertificateAsync and
		/// Reset set it to null through SetCertificate. With no certificate, the extension settings
		/// work on customExtensions instead, and the JWK setters throw 202.
		/// </summary>
		private CertificateData certificate = new CertificateData();

		/// <summary>
		/// Filled from the current certificate by SetCertificate. CreateCsrAsync copies every entry
		/// into the request. CreateCertificateAsync and IssueCertificateAsync use it only when
		/// customExtensions is empty. SetCertificate(null) leaves it unchanged.
		/// </summary>
		private ByteQueue certificateExtensions = new ByteQueue();

		/// <summary>
		/// List of CustomExtension entries edited through the CertCustomExtension* settings, and
		/// through the usage, name and constraint settings when no certificate is set. When it
		/// holds at least one entry, it is used in place of certificateExtensions for new
		/// certificates.
		/// </summary>
		private ByteQueue customExtensions = new ByteQueue();

		/// <summary>
		/// Key size passed to key generation and certificate creation. Nothing in this file checks
		/// its range.
		/// </summary>
		private int keyLength = 2048;

		/// <summary>
		/// Action code passed to NativeWindowsStore during import. GetImportActionName logs the
		/// default 3 as CERT_STORE_ADD_REPLACE_EXISTING. The managed import path does not read it.
		/// </summary>
		private int importCertAction = 3;

		/// <summary>
		/// The value 99 turns the check off: ImportCertificateAsync calls CheckImportStoreType only
		/// for other values.
		/// </summary>
		private int importCertStoreType = 99;

		/// <summary>
		/// Reset sets this to 1, and SetKeyType accepts only 1 or 2. It is passed to
		/// NativeCertApi.L during key generation and to store.u when a signed request is imported.
		/// </summary>
		private int keyType = 0;

		private int publicExponent = 0;

		/// <summary>
		/// Chooses the store backend. 0 and 1 are logged as the Windows user and machine stores.
		/// CreateCertificateAsync writes to the file named by storeContent for 2 and 6, and keeps
		/// the bytes in storeContent for 3 and 7. OpenStore maps 11 and 12 to Pkcs7Store.
		/// ListStoreCertificatesAsync reads 20 and 23 through KeyBlobSigner.
		/// </summary>
		private int storeType = 0;

		/// <summary>
		/// validityDays and validityOffset are passed unchanged to certificate creation, issuing
		/// and CSR signing.
		/// </summary>
		private int validityDays = 365;

		private int validityOffset = 0;

		/// <summary>
		/// When non-empty, it is added as the "Comment" option for SaveCertificateToFileAsync and
		/// ExportCertificateAsync.
		/// </summary>
		private string certComment = "";

		private string reservedText = "";

		/// <summary>
		/// Stored by SetSerialNumber through ArrayHelper.J(8, value). Reset seeds it from the
		/// current DateTime ticks.
		/// </summary>
		private string certSerialNumber = "";

		private string signatureAlgorithm = "SHA256";

		/// <summary>
		/// When empty, GenerateKeyAsync and CreateCsrAsync use "RSA". ED25519, ED448 and any value
		/// starting with ECDSA_ (case-insensitive) make CreateCertificateAsync force the internal
		/// security API.
		/// </summary>
		private string publicKeyAlgorithm = "";

		/// <summary>
		/// Password for the store named by storeType and storeContent. It is also the password for
		/// the bytes built by CreateCertificateAsync and IssueCertificateAsync.
		/// </summary>
		private string storePassword = "";

		/// <summary>
		/// A provider name that contains "DSS" makes key generation use DSA, whatever
		/// publicKeyAlgorithm says.
		/// </summary>
		private string cryptoProvider = "Microsoft Base Cryptographic Provider v1.0";

		/// <summary>
		/// When true, GenerateKeyAsync may reuse the name of an existing native key, and flag 128
		/// is added to the native key import.
		/// </summary>
		private bool replaceKey = false;

		/// <summary>
		/// Read according to storeType: a store name such as the default "MY", a file path, or the
		/// store bytes themselves. CreateCertificateAsync replaces it with generated content for
		/// store types 3 and 7.
		/// </summary>
		private byte[] storeContent = ArrayHelper.jw("MY");

		/// <summary>
		/// Result of SaveCertificateToFileAsync and ExportCertificateAsync. The ExportedCert and
		/// SavedCert settings read it back as a string.
		/// </summary>
		private byte[] exportedData = Defaults.Empty;

		/// <summary>
		/// When true, ExportCertificateAsync re-encodes P7B, PFX and PKCS12 output before writing
		/// it.
		/// </summary>
		private bool encodeExportedCert = false;

		/// <summary>
		/// Semicolon-separated list of CA bundle files. On Unix, when the CFLib trust check is not
		/// available, CheckTrustChainAsync tries them in order and skips files that do not exist.
		/// </summary>
		private string caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

		/// <summary>
		/// Each listing method replaces this before writing. The Write* helpers write to it without
		/// a null check, so one of those methods must have set it first.
		/// </summary>
		private StringWriter output = null;

		/// <summary>
		/// Set with an "as" cast, so it is null when the events object is not a
		/// CertificateEventListener. Every Fire call checks it first.
		/// </summary>
		private CertificateEventListener listener = null;

		/// <summary>
		/// The three request* fields are read only by CreateCsrAsync, which turns each non-empty
		/// one into an extension in the request.
		/// </summary>
		private string requestSubjectAltNames = "";

		private int requestUsageFlags = 0;

		private string requestExtendedKeyUsage = "";

		/// <summary>
		/// Public switch that IsNativeApiUsed reads on every call. CreateCertificateAsync forces it
		/// to true while it builds Ed25519, Ed448 or ECDSA certificates and restores it afterwards.
		/// </summary>
		public bool UseInternalSecurityApi = false;

		/// <summary>
		/// Format name used by ExportCertificateAsync. Changing it through the ExportFormat setting
		/// also sets exportPrivateKey back to true.
		/// </summary>
		private string exportFormat = "PFX";

		/// <summary>
		/// Format name used by SaveCertificateToFileAsync. GetOutputFormatName reports
		/// "OpenSSHPublicKey" as "OpenSSH".
		/// </summary>
		private string outputFormat = "PEM";

		private bool exportPrivateKey = true;

		/// <summary>
		/// When true, JWK export stores the certificate chain as an "x5c" attribute before
		/// encoding.
		/// </summary>
		private bool exportX5c = false;

		/// <summary>
		/// Named key entries: keys from GenerateKeyAsync and the one set through the CSRKey
		/// setting. GenerateKeyAsync calls keys.pQ() before it adds a new key.
		/// </summary>
		private CertificateStore keys = new CertificateStore();

		/// <summary>
		/// Log drops any message whose level is above this value. WriteCertificateContent dumps
		/// content only at level 3 or higher.
		/// </summary>
		private int logLevel = 1;

		/// <summary>
		/// When false, CheckTrustChainAsync searches only store location 0 for the chain root.
		/// </summary>
		private bool searchMachineStore = true;

		/// <summary>
		/// Created by the first PKCS11DllPath setting, and Reset calls m() on it. The other PKCS11
		/// settings return an empty string while it is null.
		/// </summary>
		private KeyBlobSigner keyBlobSigner = null;

		/// <summary>
		/// Static, so every instance shares it. It maps a CA bundle path to a TrustCacheEntry, and
		/// all access holds a lock on the table itself.
		/// </summary>
		private static Hashtable trustStoreCache = new Hashtable();

		internal CertificateManager(object events, object context, bool useInternalSecurityApi)
			: base(context)
		{
			this.listener = events as CertificateEventListener;
			this.UseInternalSecurityApi = useInternalSecurityApi;
			// The native store enumeration delegate is built only in this case. Reset then sets
			// the working defaults, which override several field initializers.
			if (!useInternalSecurityApi && Defaults.P())
			{
				this.InitStoreEnumCallback();
			}
			this.Reset();
		}

		internal ByteQueue GetCertificateExtensions()
		{
			return this.certificateExtensions;
		}

		internal CertificateData GetCertificate()
		{
			return this.certificate;
		}

		/// <summary>
		/// A non-null certificate also reloads certificateExtensions from value.mJ(). A null value
		/// clears only the certificate.
		/// </summary>
		internal void SetCertificate(CertificateData value)
		{
			this.certificate = value;
			if (value != null)
			{
				this.certificateExtensions = value.mJ();
			}
		}

		internal void SetStoreType(int value)
		{
			this.storeType = value;
		}

		internal int GetStoreType()
		{
			return this.storeType;
		}

		internal void SetStoreContent(byte[] value)
		{
			this.SetStoreContent(value, 0, value.Length);
		}

		internal void SetStoreContent(byte[] value, int offset, int length)
		{
			this.storeContent = ArrayHelper.L(value, offset, length);
		}

		internal byte[] GetStoreContent()
		{
			return this.storeContent;
		}

		internal void SetStorePassword(string value)
		{
			this.storePassword = value;
		}

		internal string GetStorePassword()
		{
			return this.storePassword;
		}

		internal int GetValidityDays()
		{
			return this.validityDays;
		}

		internal void SetValidityDays(int value)
		{
			this.validityDays = value;
		}

		internal int GetKeyLength()
		{
			return this.keyLength;
		}

		internal void SetKeyLength(int value)
		{
			this.keyLength = value;
		}

		internal int GetKeyType()
		{
			return this.keyType;
		}

		/// <summary>
		/// Accepts only 1 or 2. Any other value throws 202, the error code these settings use for
		/// invalid input.
		/// </summary>
		internal void SetKeyType(int value)
		{
			if (value != 2 && value != 1)
			{
				throw new SshException(202, "KeyType must be either 1 or 2.");
			}
			this.keyType = value;
		}

		internal string GetCryptoProvider()
		{
			return this.cryptoProvider;
		}

		internal void SetCryptoProvider(string value)
		{
			this.cryptoProvider = value;
		}

		/// <summary>
		/// A null serial becomes an empty string before ArrayHelper.J is applied.
		/// </summary>
		internal void SetSerialNumber(string value)
		{
			if (value == null)
			{
				value = "";
			}
			this.certSerialNumber = ArrayHelper.J(8, value);
		}

		internal void SetSignatureAlgorithm(string value)
		{
			this.signatureAlgorithm = ((value != null) ? value : "");
		}

		internal string GetSignatureAlgorithm()
		{
			return this.signatureAlgorithm;
		}

		internal void SetPublicKeyAlgorithm(string value)
		{
			this.publicKeyAlgorithm = ((value != null) ? value : "");
		}

		internal string GetPublicKeyAlgorithm()
		{
			return this.publicKeyAlgorithm;
		}

		internal void SetCaCertFilePaths(string value)
		{
			this.caCertFilePaths = value;
		}

		internal string GetExportFormat()
		{
			return this.exportFormat;
		}

		internal void SetExportFormat(string value)
		{
			this.exportFormat = value;
		}

		internal bool GetExportPrivateKey()
		{
			return this.exportPrivateKey;
		}

		internal void SetExportPrivateKey(bool value)
		{
			this.exportPrivateKey = value;
		}

		internal byte[] GetExportedData()
		{
			return this.exportedData;
		}

		/// <summary>
		/// SaveCertificateToFileAsync passes this name to CertificateValidator.m, so
		/// "OpenSSHPublicKey" reaches it as "OpenSSH".
		/// </summary>
		internal string GetOutputFormatName()
		{
			if (ArrayHelper.WQ(this.outputFormat, "OpenSSHPublicKey"))
			{
				return "OpenSSH";
			}
			return this.outputFormat;
		}

		/// <summary>
		/// Setting names are tested in order and the first match wins. For most names, a true
		/// request.U() returns the current value as a string; otherwise the value from the request
		/// is stored and "" is returned. Names tested together with request.U() (CertIsGenerated,
		/// SavedCert, ImportCertFormat, CreatedKey, X509Algorithm and others) fall through to later
		/// branches and finally to the base class when it is false. The PKCS11 names are matched
		/// only when Defaults.P() is true.
		/// </summary>
		protected internal override async Task<string> ExecuteCommandAsync(AuthRequest request)
		{
			if (request.W("CertValidityTime"))
			{
				if (request.U())
				{
					return this.GetValidityDays().ToString();
				}
				this.SetValidityDays(request.V());
				return "";
			}
			if (request.W("CertValidityOffset"))
			{
				if (request.U())
				{
					return this.validityOffset.ToString();
				}
				this.validityOffset = request.V();
				return "";
			}
			if (request.W("CertKeyLength"))
			{
				if (request.U())
				{
					return this.GetKeyLength().ToString();
				}
				this.SetKeyLength(request.V());
				return "";
			}
			if (request.W("CSP"))
			{
				if (request.U())
				{
					return this.GetCryptoProvider();
				}
				this.SetCryptoProvider(request.d());
				return "";
			}
			if (request.W("CertKeyType"))
			{
				if (request.U())
				{
					return this.GetKeyType().ToString();
				}
				this.SetKeyType(request.V());
				return "";
			}
			// Only reads the certificate's name through mr(). A set request is accepted but stores
			// nothing.
			if (request.W("CertFriendlyName"))
			{
				if (request.U() && this.certificate != null)
				{
					return this.certificate.mr();
				}
				return "";
			}
			if (request.W("CertificateOutputFormat"))
			{
				if (request.U())
				{
					return this.outputFormat;
				}
				this.outputFormat = request.W();
				return "";
			}
			// Setting a new export format also turns exportPrivateKey back on, so any earlier
			// false value is lost.
			if (request.W("ExportFormat"))
			{
				if (request.U())
				{
					return this.exportFormat;
				}
				this.exportFormat = request.W();
				this.exportPrivateKey = true;
				return "";
			}
			if (request.W("CertComment"))
			{
				if (request.U())
				{
					return this.certComment;
				}
				this.certComment = request.d();
				return "";
			}
			if (request.W("ImportCertAction"))
			{
				if (request.U())
				{
					return this.importCertAction.ToString();
				}
				this.importCertAction = request.V();
				return "";
			}
			if (request.W("CertSignatureAlgorithm"))
			{
				if (request.U())
				{
					return this.GetSignatureAlgorithm();
				}
				this.SetSignatureAlgorithm(request.d());
				return "";
			}
			if (request.W("CertPublicKeyAlgorithm"))
			{
				if (request.U())
				{
					return this.GetPublicKeyAlgorithm();
				}
				this.SetPublicKeyAlgorithm(request.d());
				return "";
			}
			if (request.W("ReplaceKey"))
			{
				if (request.U())
				{
					return this.replaceKey.ToString();
				}
				this.replaceKey = request.m();
				return "";
			}
			// The value lives in the static CertificateValidator.chb, so a change affects every
			// instance, not just this one.
			if (request.W("KeyFormat"))
			{
				if (request.U())
				{
					return CertificateValidator.chb.ToString();
				}
				CertificateValidator.chb = request.V();
				return "";
			}
			if (request.W("RequestSubjectAltNames"))
			{
				if (request.U())
				{
					return this.requestSubjectAltNames;
				}
				this.requestSubjectAltNames = request.W();
				return "";
			}
			if (request.W("RequestUsageFlags"))
			{
				if (request.U())
				{
					return this.requestUsageFlags.ToString();
				}
				this.requestUsageFlags = request.V();
				return "";
			}
			if (request.W("RequestExtendedKeyUsage"))
			{
				if (request.U())
				{
					return this.requestExtendedKeyUsage;
				}
				this.requestExtendedKeyUsage = request.W();
				return "";
			}
			if (request.W("CertUsageFlags"))
			{
				if (request.U())
				{
					byte[] usage = (this.certificate != null) ? this.certificate.k("2.5.29.15") : this.GetCustomExtension("2.5.29.15");
					return CertificateValidator.Bj(usage).ToString();
				}
				if (this.certificate != null)
				{
					// The flag read by certificate.V() is forced on with E(true) for the edit and
					// restored in finally, so a failed edit still puts back the earlier state. The
					// other certificate edits below follow the same pattern.
					bool wasEditable = this.certificate.V();
					try
					{
						this.certificate.E(true);
						this.certificate.i(request.V());
					}
					finally
					{
						this.certificate.E(wasEditable);
					}
				}
				else
				{
					byte[] value = null;
					if (request.V() != 0)
					{
						ExtensionBuilder builder = new ExtensionBuilder();
						builder.o = ArrayHelper.T(request.V(), 2);
						value = builder.c();
					}
					this.SetCustomExtension("2.5.29.15", value);
				}
				return "";
			}
			// Shares the key usage OID with CertUsageFlags, but the getter returns text from
			// CertificateValidator.BU, and a set with a certificate present goes through
			// certificate.H.
			if (request.W("CertUsage"))
			{
				if (request.U())
				{
					byte[] usage = (this.certificate != null) ? this.certificate.k("2.5.29.15") : this.GetCustomExtension("2.5.29.15");
					return CertificateValidator.BU(CertificateValidator.Bj(usage));
				}
				if (this.certificate != null)
				{
					bool wasEditable = this.certificate.V();
					try
					{
						this.certificate.E(true);
						this.certificate.H(request.d());
					}
					finally
					{
						this.certificate.E(wasEditable);
					}
				}
				else
				{
					byte[] value = null;
					if (request.V() != 0)
					{
						ExtensionBuilder builder = new ExtensionBuilder();
						builder.o = ArrayHelper.T(request.V(), 2);
						value = builder.c();
					}
					this.SetCustomExtension("2.5.29.15", value);
				}
				return "";
			}
			// Both names map to the subject alternative name extension, OID 2.5.29.17. With no
			// certificate, an empty value passes null to SetCustomExtension. Any other value is
			// built with CertificateValidator.LC.
			if (request.W("SubjectAltNames") || request.W("CertSubjectAltNames"))
			{
				if (request.U())
				{
					byte[] names = (this.certificate != null) ? this.certificate.k("2.5.29.17") : this.GetCustomExtension("2.5.29.17");
					return (names == null) ? "" : CertificateValidator.Lp(names);
				}
				if (this.certificate != null)
				{
					bool wasEditable = this.certificate.V();
					try
					{
						this.certificate.E(true);
						this.certificate.r(request.d());
					}
					finally
					{
						this.certificate.E(wasEditable);
					}
				}
				else
				{
					byte[] value = ArrayHelper.jQ(request.d()) ? null : CertificateValidator.LC(request.d()).c();
					this.SetCustomExtension("2.5.29.17", value);
				}
				return "";
			}
			// Extended key usage, OID 2.5.29.37. The getter passes the looked-up bytes to
			// CertificateValidator.Bk even when they are null.
			if (request.W("CertExtendedKeyUsage"))
			{
				if (request.U())
				{
					byte[] usage = (this.certificate != null) ? this.certificate.k("2.5.29.37") : this.GetCustomExtension("2.5.29.37");
					return CertificateValidator.Bk(usage);
				}
				if (this.certificate != null)
				{
					bool wasEditable = this.certificate.V();
					try
					{
						this.certificate.E(true);
						this.certificate.m(request.d());
					}
					finally
					{
						this.certificate.E(wasEditable);
					}
				}
				else
				{
					byte[] value = ArrayHelper.jQ(request.d()) ? null : CertificateValidator.BV(request.d());
					this.SetCustomExtension("2.5.29.37", value);
				}
				return "";
			}
			// Basic constraints, OID 2.5.29.19. The value is converted with ArrayHelper.jK when
			// set and with jR when read, and a null result reads as "".
			if (request.W("BasicConstraints"))
			{
				if (request.U())
				{
					byte[] constraints = (this.certificate != null) ? this.certificate.k("2.5.29.19") : this.GetCustomExtension("2.5.29.19");
					if (constraints != null)
					{
						return ArrayHelper.jR(constraints) ?? "";
					}
					return "";
				}
				if (this.certificate != null)
				{
					bool wasEditable = this.certificate.V();
					try
					{
						this.certificate.E(true);
						this.certificate.c("2.5.29.19", ArrayHelper.jK(request.W()));
					}
					finally
					{
						this.certificate.E(wasEditable);
					}
				}
				else
				{
					byte[] value = ArrayHelper.jK(request.W());
					this.SetCustomExtension("2.5.29.19", value);
				}
				return "";
			}
			if (request.W("CertIsGenerated") && request.U())
			{
				return (this.certificate != null && this.certificate.Wb()).ToString();
			}
			// Answers both get and set requests the same way. The exported bytes go through
			// ArrayHelper.x(8, ...) when ArrayHelper.jp holds, and are then turned into a string
			// with jI.
			if (request.W("ExportedCert"))
			{
				return ArrayHelper.jI(ArrayHelper.jp(this.exportedData) ? ArrayHelper.x(8, this.exportedData) : this.exportedData);
			}
			if (request.W("SavedCert") && request.U())
			{
				return ArrayHelper.jI(ArrayHelper.jp(this.exportedData) ? ArrayHelper.x(8, this.exportedData) : this.exportedData);
			}
			// The four JWK settings are stored in the certificate's attribute table under
			// "JWK_<n>_<name>" keys. Reading with no certificate returns "", but setting throws
			// 202. ExportCertificateAsync drops the first six characters of each key when it logs
			// them, so "JWK_2_alg" is logged as "alg".
			if (request.W("JWKAlgorithm"))
			{
				if (request.U())
				{
					return (this.certificate == null) ? "" : ((string)BufferPool.w(this.certificate.k(), "JWK_2_alg"));
				}
				if (this.certificate == null)
				{
					throw new SshException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				BufferPool.j(this.certificate.k(), "JWK_2_alg", request.W());
				return "";
			}
			if (request.W("JWKKeyId"))
			{
				if (request.U())
				{
					return (this.certificate == null) ? "" : ((string)BufferPool.w(this.certificate.k(), "JWK_2_kid"));
				}
				if (this.certificate == null)
				{
					throw new SshException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				BufferPool.j(this.certificate.k(), "JWK_2_kid", request.W());
				return "";
			}
			if (request.W("JWKKeyOps"))
			{
				if (request.U())
				{
					return (this.certificate == null) ? "" : ((string)BufferPool.w(this.certificate.k(), "JWK_1_key_ops"));
				}
				if (this.certificate == null)
				{
					throw new SshException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				BufferPool.j(this.certificate.k(), "JWK_1_key_ops", request.W());
				return "";
			}
			if (request.W("JWKUse"))
			{
				if (request.U())
				{
					return (this.certificate == null) ? "" : ((string)BufferPool.w(this.certificate.k(), "JWK_2_use"));
				}
				if (this.certificate == null)
				{
					throw new SshException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				BufferPool.j(this.certificate.k(), "JWK_2_use", request.W());
				return "";
			}
			if (request.W("JWKExportX5C"))
			{
				if (request.U())
				{
					return this.exportX5c.ToString();
				}
				this.exportX5c = request.m();
				return "";
			}
			if (request.W("CACertFilePaths"))
			{
				if (request.U())
				{
					return this.caCertFilePaths;
				}
				this.caCertFilePaths = request.W();
				return "";
			}
			if (request.W("ImportCertFormat") && request.U())
			{
				return "";
			}
			// The getter returns the stored CSRKey entry through CertificateValidator.Bz, or "".
			// The setter parses the text into a new KeyMaterial; parse errors become 202 with the
			// inner message, and a key for which x() is false is rejected. keys.V is called with
			// the name before the new key is named and added, so at most one CSRKey entry is left.
			if (request.W("CSRKey"))
			{
				if (request.U())
				{
					KeyMaterial current = this.keys.W("CSRKey");
					return (current == null) ? "" : CertificateValidator.Bz(current);
				}
				KeyMaterial key = new KeyMaterial();
				try
				{
					CertificateValidator.gb(key, request.W());
				}
				catch (Exception ex)
				{
					throw new SshException(202, "Invalid key: " + SshException.E(ex));
				}
				if (!key.x())
				{
					throw new SshException(202, "Invalid key. Private key is required.");
				}
				this.keys.V("CSRKey");
				key.F("CSRKey");
				this.keys.F(key);
				return "";
			}
			// Returns "" when keys.pU() is false. Otherwise it joins the gv and dN renderings of
			// keys.pC() with CRLF.
			if (request.W("CreatedKey") && request.U())
			{
				if (!this.keys.pU())
				{
					return "";
				}
				return CertificateValidator.gv(this.keys.pC(), "") + "\r\n" + CertificateValidator.dN(this.keys.pC());
			}
			if (request.W("LogLevel"))
			{
				if (request.U())
				{
					return this.logLevel.ToString();
				}
				this.logLevel = request.V();
				return "";
			}
			if (request.W("EncodeExportedCert"))
			{
				if (request.U())
				{
					return this.encodeExportedCert.ToString();
				}
				this.encodeExportedCert = request.m();
				return "";
			}
			if (request.W("ImportCertStoreType"))
			{
				if (request.U())
				{
					return this.importCertStoreType.ToString();
				}
				this.importCertStoreType = request.V();
				return "";
			}
			// Setting the count discards every existing custom extension and adds that many empty
			// CustomExtension entries. The loop reads request.V() on each pass.
			if (request.W("CertCustomExtensionCount"))
			{
				if (request.U())
				{
					return this.customExtensions.b().ToString();
				}
				this.customExtensions.Clear();
				for (int i = 0; i < request.V(); i++)
				{
					this.customExtensions.Add(new CustomExtension());
				}
				return "";
			}
			if (request.W("CertCustomExtensionCritical"))
			{
				// Only indexes above the entry count are rejected with 202. The other
				// CertCustomExtension* settings use the same check.
				if (request.i() > this.customExtensions.b())
				{
					throw new SshException(202, "Index out of Extensions boundary");
				}
				CustomExtension extension = (CustomExtension)this.customExtensions.W(request.i());
				if (request.U())
				{
					return extension.n().ToString();
				}
				extension.d(request.m());
				return "";
			}
			if (request.W("CertCustomExtensionOID"))
			{
				if (request.i() > this.customExtensions.b())
				{
					throw new SshException(202, "Index out of Extensions boundary");
				}
				CustomExtension extension = (CustomExtension)this.customExtensions.W(request.i());
				if (request.U())
				{
					return extension.W();
				}
				extension.J(request.W());
				return "";
			}
			if (request.W("CertCustomExtensionValue"))
			{
				if (request.i() > this.customExtensions.b())
				{
					throw new SshException(202, "Index out of Extensions boundary");
				}
				CustomExtension extension = (CustomExtension)this.customExtensions.W(request.i());
				if (request.U())
				{
					// The stored value is returned through ArrayHelper.jR. A set request stores
					// the value converted with jK.
					return ArrayHelper.jR(extension.c());
				}
				extension.W(ArrayHelper.jK(request.W()));
				return "";
			}
			if (request.W("X509Algorithm") && request.U())
			{
				if (this.certificate != null)
				{
					return this.certificate.WX();
				}
				return "";
			}
			if (request.W("X509SignatureAlgorithm") && request.U())
			{
				if (this.certificate != null)
				{
					return this.certificate.Ws();
				}
				return "";
			}
			if (request.W("SearchMachineStore"))
			{
				if (request.U())
				{
					return this.searchMachineStore.ToString();
				}
				this.searchMachineStore = request.m();
				return "";
			}
			// The KeyBlobSigner is created on first use with the inherited age value, and later
			// requests reuse it.
			if (Defaults.P() && request.W("PKCS11DllPath"))
			{
				if (this.keyBlobSigner == null)
				{
					this.keyBlobSigner = new KeyBlobSigner(null, this.age);
				}
				if (request.U())
				{
					return this.keyBlobSigner.i();
				}
				this.keyBlobSigner.W(request.W());
				return "";
			}
			if (Defaults.P() && request.W("PKCS11CheckSlotEvent"))
			{
				if (this.keyBlobSigner == null)
				{
					return "";
				}
				return this.keyBlobSigner.H().ToString();
			}
			if (Defaults.P() && request.W("PKCS11ListSlots"))
			{
				if (this.keyBlobSigner == null)
				{
					return "";
				}
				// keyBlobSigner.y() is called before the slots are read. Each slot becomes one
				// CRLF-terminated line of seven semicolon-separated fields: id, label, location,
				// active flag, model, manufacturer and serial number.
				this.keyBlobSigner.y();
				string slotList = "";
				List<Asset> slots = this.keyBlobSigner.d();
				for (int i = 0; i < slots.Count; i++)
				{
					Asset slot = slots[i];
					slotList = slotList + slot.Id.ToString() + ";" + slot.Label + ";" + slot.Location + ";" + slot.IsActive.ToString() + ";" + slot.Model + ";" + slot.Manufacturer + ";" + slot.SerialNumber + "\r\n";
				}
				return slotList;
			}
			// The value is split on ";". parts[0], converted with jK, and parts[1] build a
			// store-type-20 CertificateData. The DLL path and slot id read from its attribute
			// table are returned joined by ";".
			if (Defaults.P() && request.W("PKCS11ParseStore"))
			{
				string store = request.W();
				string[] parts = ArrayHelper.Wd(store, ";");
				CertificateData entry = new CertificateData(20, ArrayHelper.jK(parts[0]), parts[1], "*");
				string dllPath = (string)BufferPool.w(entry.k(), "PKCS11_DLL_PATH");
				int slotId = (int)BufferPool.w(entry.k(), "PKCS11_SLOT_ID");
				return dllPath + ";" + slotId.ToString();
			}
			// With no certificate this reports True. Otherwise it is True only when the authority
			// information access extension, OID 1.3.6.1.5.5.7.1.1, is present and non-empty.
			// HasCRL does the same with the CRL distribution points OID 2.5.29.31.
			if (request.W("HasOCSP") && request.U())
			{
				bool hasOcsp = this.certificate == null;
				if (this.certificate != null)
				{
					byte[] access = this.certificate.k("1.3.6.1.5.5.7.1.1");
					hasOcsp = access != null && access.Length != 0;
				}
				return hasOcsp.ToString();
			}
			if (request.W("HasCRL") && request.U())
			{
				bool hasCrl = this.certificate == null;
				if (this.certificate != null)
				{
					byte[] points = this.certificate.k("2.5.29.31");
					hasCrl = points != null && points.Length != 0;
				}
				return hasCrl.ToString();
			}
			if (request.W("CheckOCSP"))
			{
				// The chain list is filled from certificate.c(). Any exception during collection
				// is swallowed, so the OCSP check still runs with whatever was added, possibly
				// nothing. The current certificate is passed in both of the first two positions.
				ByteQueue chain = new ByteQueue();
				try
				{
					CertificateData[] certificates = this.certificate.c();
					for (int i = 0; certificates != null && i < certificates.Length; i++)
					{
						chain.Add(certificates[i]);
					}
				}
				catch (Exception)
				{
				}
				CertificateValidator.J(this.certificate, this.certificate, chain, "", true);
				return "";
			}
			if (request.W("CheckCRL"))
			{
				// Collects the chain the same way as CheckOCSP and then passes it to
				// CertificateValidator.x.
				ByteQueue chain = new ByteQueue();
				try
				{
					CertificateData[] certificates = this.certificate.c();
					for (int i = 0; certificates != null && i < certificates.Length; i++)
					{
						chain.Add(certificates[i]);
					}
				}
				catch (Exception)
				{
				}
				CertificateValidator.x(this.certificate, 0, this.certificate, chain, "", true);
				return "";
			}
			return await base.ExecuteCommandAsync(request);
		}

		internal async Task SetCertificateAsync(string data)
		{
			// Goes through SetCertificate, so certificateExtensions is reloaded from the parsed
			// certificate.
			this.SetCertificate(new CertificateData(data));
		}

		/// <summary>
		/// Encodes the current certificate in the output format into exportedData, then writes it
		/// to fileName unless the name is empty. P7B uses certificate.H(). Every other format goes
		/// through CertificateValidator.m with the optional JWK attributes and comment.
		/// </summary>
		internal async Task SaveCertificateToFileAsync(string fileName)
		{
			if (this.certificate == null)
			{
				throw new SshException(272, "A certificate must be specified prior to this operation.");
			}
			string format = this.GetOutputFormatName();
			Hashtable options = new Hashtable();
			if (ArrayHelper.WQ("JWK", format))
			{
				BufferPool.j(options, "CertAttrs", this.certificate.k());
			}
			if (this.certComment.Length > 0)
			{
				BufferPool.j(options, "Comment", this.certComment);
			}
			try
			{
				if (ArrayHelper.WQ("P7B", format))
				{
					this.exportedData = this.certificate.H();
				}
				else
				{
					this.exportedData = CertificateValidator.m(this.certificate.E(), format, false, "", options);
				}
			}
			catch (SshException ex)
			{
				// Error 292 from the encoder is reported again as 202 with the configured format
				// name, for example CertificateOutputFormat "XYZ" not supported. Other
				// SshExceptions pass through.
				if (ex.d() == 292)
				{
					throw new SshException(202, string.Format("CertificateOutputFormat \"{0}\" not supported.", this.outputFormat));
				}
				throw ex;
			}
			// With an empty file name the method ends here, and the result is available only
			// through exportedData.
			if (ArrayHelper.jQ(fileName))
			{
				return;
			}
			FileHandle file = null;
			try
			{
				try
				{
					file = new FileHandle(fileName);
					await file.c(this.exportedData, 0, this.exportedData.Length);
				}
				catch (SshException)
				{
					// A failure before the handle exists is reported as 303. A failure after it is
					// open is reported as 305. The finally block closes the handle in both cases.
					if (file == null)
					{
						throw new SshException(303, "Cannot open certificate file.");
					}
					throw new SshException(305, "Cannot read from certificate file.");
				}
			}
			finally
			{
				if (file != null)
				{
					file.Bz();
				}
			}
		}

		/// <summary>
		/// The entry value of UseInternalSecurityApi is saved, because Ed25519, Ed448 and ECDSA_
		/// algorithms force it on, and finally restores it even when creation throws. For example,
		/// "ecdsa_p256" becomes "ECDSA_P256", which starts with ECDSA_, so the internal API is
		/// used. The generated bytes are then stored according to storeType, and the certificate is
		/// reloaded from storeContent.
		/// </summary>
		internal async Task CreateCertificateAsync(string subject, int serialNumber)
		{
			bool savedUseInternalApi = this.UseInternalSecurityApi;
			string algorithm = this.publicKeyAlgorithm.ToUpper();
			if (algorithm.Equals("ED25519") || algorithm.Equals("ED448") || algorithm.StartsWith("ECDSA_", StringComparison.Ordinal))
			{
				this.UseInternalSecurityApi = true;
			}
			try
			{
				this.LogInfo(string.Concat(new string[]
				{
					"Creating certificate:\n\tSubject: ",
					subject,
					"\n\tSerial Number: ",
					serialNumber.ToString(),
					"\n\tValidity Offset: ",
					this.validityOffset.ToString(),
					"\n\tValidity Time: ",
					this.validityDays.ToString(),
					"\n\tIssuer: null\n\tCSP: ",
					this.cryptoProvider,
					"\n\tKey Length: ",
					this.keyLength.ToString(),
					"\n\tSignature Algorithm: ",
					this.signatureAlgorithm,
					"\n\tPublic Key Algorithm: ",
					this.publicKeyAlgorithm
				}));
				// Only store types 0, 1, 2, 3, 6 and 7 can receive a new certificate. Any other
				// type throws 702 before any key or certificate is built.
				if (this.storeType != 0 && this.storeType != 1 && this.storeType != 2 && this.storeType != 3 && this.storeType != 6 && this.storeType != 7)
				{
					throw new SshException(702, "Functionality not available");
				}
				this.LogInfo("Creating PFX certificate and setting it to the Certificate property.");
				// No issuer is passed, so the result is self-signed by its new key. The current
				// certificate's J() is passed when one exists. A non-empty customExtensions list
				// takes priority over the current certificate's extensions.
				byte[] pfx = CertificateValidator.T(subject, serialNumber, this.storePassword, this.validityOffset, this.validityDays, null, (this.certificate == null) ? null : this.certificate.J(), (this.customExtensions.b() > 0) ? this.customExtensions : this.GetCertificateExtensions(), this.keyLength, this.signatureAlgorithm, this.publicKeyAlgorithm);
				if (this.storeType == 1 || this.storeType == 0)
				{
					this.LogInfo("Adding newly created certificate into Windows " + ((this.storeType != 1) ? "user" : "machine") + " store.");
					CertificateStore store = new CertificateStore();
					// The generated bytes are loaded into a CertificateStore with the store
					// password and then imported into the user or machine store named by
					// storeContent.
					store.o(pfx, this.storePassword);
					this.ImportToWindowsStore(store, this.storePassword, subject);
				}
				else if (this.storeType == 2)
				{
					// For type 2, storeContent is a file path, and the generated bytes are written
					// to that file.
					FileHandle file = new FileHandle(ArrayHelper.jF(this.storeContent));
					file.lG(pfx);
					file.Bz();
				}
				else if (this.storeType == 3)
				{
					// For type 3, the generated bytes replace storeContent itself.
					this.storeContent = ArrayHelper.d(pfx);
				}
				else
				{
					// Types 6 and 7 reload the generated bytes as a type-3 certificate and write
					// two PEM blocks, the certificate and then the private key. The key uses PKCS1
					// when pC().o() or pC().W() holds, and PKCS8 otherwise. Type 6 writes the text
					// to the file named by storeContent; type 7 stores it in storeContent.
					CertificateData created = new CertificateData(3, pfx, "", "*");
					CertificateStore store = created.E();
					byte[] certificatePem = CertificateValidator.m(store, "X509", false, "", new Hashtable());
					byte[] keyPem = CertificateValidator.m(store, ((store.pC().o() || store.pC().W()) ? "PKCS1" : "PKCS8"), true, "", new Hashtable());
					string pem = ArrayHelper.jI(certificatePem) + ArrayHelper.jI(keyPem);
					if (this.storeType == 6)
					{
						FileHandle file = new FileHandle(ArrayHelper.jF(this.storeContent));
						file.lG(ArrayHelper.jb(pem));
						file.Bz();
					}
					else
					{
						this.storeContent = ArrayHelper.jb(pem);
					}
				}
				this.LogInfo("Successfully created certificate, setting it to the Certificate property.");
				this.WriteCertificateContent(this.storeContent, "Created certificate content");
				string options = "UseInternalSecurityAPI=" + this.UseInternalSecurityApi.ToString();
				// The certificate is reloaded from storeContent by subject. For types 2 and 6 that
				// is still the file path, and for 3 and 7 it is the generated content. The options
				// string records whether the internal API was in force.
				this.SetCertificate(new CertificateData(this.storeType, this.storeContent, this.storePassword, subject, options));
			}
			finally
			{
				this.UseInternalSecurityApi = savedUseInternalApi;
			}
		}

		/// <summary>
		/// Signs a new certificate with the current certificate as issuer, so a certificate must
		/// already be set; the log message dereferences it before any check. Only the Windows user
		/// and machine store types 0 and 1 are accepted.
		/// </summary>
		internal async Task IssueCertificateAsync(string subject, int serialNumber)
		{
			this.LogInfo(string.Concat(new string[]
			{
				"Issuing a certificate:\n\tSubject: ",
				subject,
				"\n\tSerial Number: ",
				serialNumber.ToString(),
				"\n\tValidity Offset: ",
				this.validityOffset.ToString(),
				"\n\tValidity Time: ",
				this.validityDays.ToString(),
				"\n\tIssuer Subject: ",
				this.certificate.mo(),
				"\n\tCSP: ",
				this.cryptoProvider,
				"\n\tKey Length: ",
				this.keyLength.ToString(),
				"\n\tSignature Algorithm: ",
				this.signatureAlgorithm
			}));
			if (this.storeType != 0 && this.storeType != 1)
			{
				throw new SshException(702, "Functionality not available");
			}
			this.LogInfo("Issuing certificate and setting it to the Certificate property.");
			byte[] pfx = CertificateValidator.T(subject, serialNumber, this.storePassword, this.validityOffset, this.validityDays, this.certificate, this.certificate.J(), (this.customExtensions.b() > 0) ? this.customExtensions : this.GetCertificateExtensions(), this.keyLength, this.signatureAlgorithm, this.publicKeyAlgorithm);
			this.LogInfo("Adding newly issued certificate into Windows " + ((this.storeType != 1) ? "user" : "machine") + " store.");
			CertificateStore store = new CertificateStore();
			store.o(pfx, this.storePassword);
			this.ImportToWindowsStore(store, this.storePassword, subject);
			this.LogInfo("Issued the certificate successfully, setting it to the Certificate property.");
			// The issued certificate is looked up again by subject in the store named by
			// storeContent and becomes the current certificate, replacing the issuer.
			this.SetCertificate(new CertificateData(this.storeType, this.storeContent, this.storePassword, subject));
		}

		internal async Task DeleteCertificateAsync()
		{
			if (this.certificate == null)
			{
				throw new SshException(272, "A certificate must be specified prior to this operation.");
			}
			// certificate.P() runs first, and the reference is cleared only if it returns without
			// throwing.
			this.certificate.P();
			this.SetCertificate(null);
		}

		internal async Task ImportCertificateAsync(string data, string password, string subject)
		{
			this.LogInfo(string.Concat(new string[]
			{
				"Parsing the input certificate. (data: ",
				data,
				", password: ",
				string.IsNullOrEmpty(password) ? "" : "********",
				", subject: ",
				subject,
				")"
			}));
			// The input is dumped only when logLevel is at least 3.
			this.WriteCertificateContent(ArrayHelper.jV(data), "Input certificate");
			CertificateStore store = new CertificateStore();
			try
			{
				store.o(ArrayHelper.jV(data), password);
				store.r(subject);
			}
			finally
			{
				// store.pY() is logged in finally, so its text is recorded even when parsing or
				// subject selection fails.
				this.LogInfo(store.pY());
			}
			if (this.importCertStoreType != 99)
			{
				this.CheckImportStoreType(this.importCertStoreType, store.F());
			}
			this.ImportToWindowsStore(store, password, subject);
		}

		/// <summary>
		/// Expected types 0 and 1 accept any actual type. 6, 8 and 13 form one group and 7, 9 and
		/// 10 another, and within a group any member matches. The other listed types need an exact
		/// match, and types with no case pass. For example, expected 8 with actual 6 passes, but
		/// expected 2 with actual 3 throws 271.
		/// </summary>
		private void CheckImportStoreType(int expected, int actual)
		{
			if (expected == 0 || expected == 1)
			{
				return;
			}
			// The exception is built before the switch so that every case can throw the same
			// message, which names both types through CertificateValidator.dA.
			SshException error = new SshException(271, "Cannot open certificate store: invalid CertStoreType(expected: " + CertificateValidator.dA(expected) + ", actual: " + CertificateValidator.dA(actual) + ")");
			switch (expected)
			{
			case 2:
				if (actual != 2)
				{
					throw error;
				}
				break;
			case 3:
				if (actual != 3)
				{
					throw error;
				}
				break;
			case 6:
			case 8:
			case 13:
				if (actual != 8 && actual != 6 && actual != 13)
				{
					throw error;
				}
				break;
			case 7:
			case 9:
			case 10:
				if (actual != 9 && actual != 7 && actual != 10)
				{
					throw error;
				}
				break;
			case 11:
				if (actual != 11)
				{
					throw error;
				}
				break;
			case 12:
				if (actual != 12)
				{
					throw error;
				}
				break;
			case 14:
				if (actual != 14)
				{
					throw error;
				}
				break;
			case 15:
				if (actual != 15)
				{
					throw error;
				}
				break;
			case 16:
				if (actual != 16)
				{
					throw error;
				}
				break;
			case 17:
				if (actual != 17)
				{
					throw error;
				}
				break;
			case 18:
				if (actual != 18)
				{
					throw error;
				}
				break;
			case 19:
				if (actual != 19)
				{
					throw error;
				}
				break;
			}
		}

		/// <summary>
		/// Imports the parsed source store into the Windows user or machine store. The target is
		/// opened from this object's storeType, storeContent and storePassword, while password
		/// unlocks the source. Any other store type throws 282 before anything is opened. Both
		/// paths close the target in finally.
		/// </summary>
		private void ImportToWindowsStore(CertificateStore store, string password, string subject)
		{
			if (this.storeType != 1 && this.storeType != 0)
			{
				string message = "Cannot import certificates into a " + CertificateValidator.dA(this.storeType) + " store.";
				throw new SshException(282, message);
			}
			this.LogInfo("Importing the certificate into Windows " + ((this.storeType != 1) ? "user" : "machine") + " store.");
			this.LogInfo("Import Certificate Action: " + this.importCertAction.ToString() + " (" + this.GetImportActionName(this.importCertAction) + ")");
			if (this.IsNativeApiUsed())
			{
				NativeWindowsStore nativeStore = new NativeWindowsStore();
				nativeStore.p(this.storeType, this.storeContent, this.storePassword);
				try
				{
					// The native import picks one of three calls by testing store.W(), store.E()
					// and store.i() in that order. Only this path passes importCertAction. A store
					// that matches none of the three throws 271.
					if (store.W())
					{
						nativeStore.c(store.H(), subject, password, this.importCertAction);
					}
					else if (store.E())
					{
						nativeStore.U(store.b(), subject, this.importCertAction);
					}
					else if (store.i())
					{
						nativeStore.r(store.U(), this.importCertAction);
					}
					else
					{
						throw new SshException(271, "Cannot import certificate of type (" + CertificateValidator.dA(store.F()) + ") to the Windows certificate store.");
					}
				}
				finally
				{
					nativeStore.RK();
				}
				return;
			}
			ManagedWindowsStore managedStore = new ManagedWindowsStore();
			managedStore.p(this.storeType, this.storeContent, this.storePassword);
			try
			{
				// The managed import passes store.b() when store.W() holds and store.U() when E()
				// or i() holds. It always passes the source password and subject.
				if (store.W())
				{
					managedStore.b(store.b(), password, subject);
				}
				else
				{
					if (!store.E() && !store.i())
					{
						throw new SshException(271, "Cannot import certificate of type (" + CertificateValidator.dA(store.F()) + ") to the Windows certificate store.");
					}
					managedStore.b(store.U(), password, subject);
				}
			}
			finally
			{
				managedStore.RK();
			}
		}

		/// <summary>
		/// The current store's own export (ExportPfx) is used only for PFX or PKCS12 output with
		/// the private key when store.W() holds. Every other case goes through
		/// CertificateValidator.m with options for JWK attributes, comment and PFX subject. The
		/// result goes to exportedData, may be re-encoded, and is written to fileName when one is
		/// given.
		/// </summary>
		internal async Task ExportCertificateAsync(string fileName, string password)
		{
			if (this.certificate == null)
			{
				throw new SshException(272, "A certificate must be specified prior to this operation.");
			}
			string format = this.exportFormat;
			bool includePrivateKey = this.exportPrivateKey;
			CertificateStore store = this.certificate.E();
			this.LogInfo(string.Concat(new string[]
			{
				"Exporting certificate: \n\tExport Format: ",
				format,
				"\n\tExport Private Key: ",
				includePrivateKey.ToString(),
				"\n\tPFXFile: ",
				fileName,
				"\n\tPassword: ",
				string.IsNullOrEmpty(password) ? "" : "********",
				"\n\tCurrent Certificate Type: ",
				CertificateValidator.dA(store.F())
			}));
			if (store.W() && includePrivateKey && (ArrayHelper.WQ("PFX", format) || ArrayHelper.WQ("PKCS12", format)))
			{
				this.exportedData = this.ExportPfx(password);
			}
			else
			{
				Hashtable options = new Hashtable();
				if (ArrayHelper.WQ("JWK", format))
				{
					// Builds a JSON-style array of the chain's encodings. A two-certificate chain
					// gives ["A", "B"]. It is stored as JWK_6_x5c in the certificate's attribute
					// table, so it remains there for later exports.
					if (this.exportX5c)
					{
						CertificateData[] chain = this.certificate.c();
						if (chain != null && chain.Length != 0)
						{
							string x5c = "[";
							for (int i = 0; i < chain.Length; i++)
							{
								if (i > 0)
								{
									x5c += ", ";
								}
								string encoded = ArrayHelper.jI(ArrayHelper.W(chain[i].mT(), false));
								x5c = x5c + "\"" + encoded + "\"";
							}
							x5c += "]";
							BufferPool.j(this.certificate.k(), "JWK_6_x5c", x5c);
						}
					}
					string attributes = "";
					// Every attribute in the table is logged as "name: value", with the first six
					// characters of the key removed.
					IEnumerator names = BufferPool.g(this.certificate.k());
					while (names.MoveNext())
					{
						string name = ((string)names.Current).Substring(6);
						attributes = attributes + "\n\t" + name + ": " + BufferPool.w(this.certificate.k(), names.Current);
					}
					if (attributes.Length > 0)
					{
						this.LogInfo(attributes);
					}
					BufferPool.j(options, "CertAttrs", this.certificate.k());
				}
				if (this.certComment.Length > 0)
				{
					this.LogInfo("\n\tComment: " + this.certComment);
					BufferPool.j(options, "Comment", this.certComment);
				}
				if (ArrayHelper.WQ("PFX", format) || ArrayHelper.WQ("PKCS12", format))
				{
					// PFX and PKCS12 output built by the encoder gets the certificate's subject
					// from mo() as the "FakeCertSubject" option.
					BufferPool.j(options, "FakeCertSubject", this.certificate.mo());
				}
				this.exportedData = CertificateValidator.m(store, format, includePrivateKey, password, options);
			}
			this.LogInfo("Successfully exported certificate.");
			this.WriteCertificateContent(this.exportedData, "Exported certificate content");
			// When encoding is on, only P7B, PFX and PKCS12 output is re-encoded: P7B with a
			// "PKCS7" label, and PFX or PKCS12 through ArrayHelper.V. Other formats are left
			// unchanged.
			if (this.encodeExportedCert)
			{
				if (ArrayHelper.WQ(format, "P7B") || ArrayHelper.WQ(format, "PKCS12") || ArrayHelper.WQ(format, "PFX"))
				{
					this.LogInfo("Encoding the exported certificate data in Base64 format.");
				}
				if (ArrayHelper.WQ(format, "P7B"))
				{
					this.exportedData = ArrayHelper.ToPem(this.exportedData, "PKCS7");
				}
				else if (ArrayHelper.WQ(format, "PFX") || ArrayHelper.WQ(format, "PKCS12"))
				{
					this.exportedData = ArrayHelper.V(this.exportedData);
				}
			}
			try
			{
				if (!ArrayHelper.jQ(fileName))
				{
					this.LogInfo("Writing exported certificate data to file: " + fileName + ".");
					// FileMode.Create replaces any existing file. Any failure while opening or
					// writing is reported as 288 with the inner message.
					using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						await stream.WriteAsync(this.exportedData, 0, this.exportedData.Length);
					}
				}
			}
			catch (Exception ex)
			{
				throw new SshException(288, "Cannot export certificate: " + SshException.E(ex));
			}
		}

		/// <summary>
		/// A name that NativeCertApi.S reports as existing throws 221 unless replaceKey is set.
		/// That check sits outside the try, so it is not wrapped again. All later failures become
		/// 202. The new key is added to keys under keyName, and when Defaults.P() holds and key.i()
		/// is false it is also imported through NativeCertApi.L.
		/// </summary>
		internal async Task GenerateKeyAsync(string keyName)
		{
			if (Defaults.P() && NativeCertApi.S(keyName) && !this.replaceKey)
			{
				throw new SshException(221, "Could not generate key: A key with that name already exists.");
			}
			this.keys.pQ();
			try
			{
				string algorithm = ArrayHelper.jQ(this.publicKeyAlgorithm) ? "RSA" : this.publicKeyAlgorithm;
				KeyMaterial key = CertificateValidator.mn(this.cryptoProvider.Contains("DSS") ? "DSA" : algorithm, this.keyLength);
				if (Defaults.P() && !key.i())
				{
					string pem = CertificateValidator.gv(key, "");
					// Flag 128 is added for replaceKey and 32 for store type 1. For example,
					// replaceKey true with storeType 1 gives 160, and replaceKey false with
					// storeType 0 gives 0.
					uint flags = (uint)((this.replaceKey ? 128 : 0) | ((this.storeType != 1) ? 0 : 32));
					NativeCertApi.L(keyName, CertificateValidator.mw(pem, "PRIVATE KEY"), flags, this.keyType);
				}
				key.F(keyName);
				this.keys.F(key);
			}
			catch (Exception ex)
			{
				throw new SshException(202, "Key creation failed: " + SshException.E(ex));
			}
		}

		internal async Task DeleteKeySetAsync(string keyName)
		{
			if (!Defaults.P())
			{
				throw new SshException(702, "Functionality not available on " + PlatformInfo.H() + ".");
			}
			string provider = this.cryptoProvider;
			// NativeKeyHandle.S takes the provider name by reference and returns the provider
			// type, so the name passed on may differ from cryptoProvider.
			uint providerType = NativeKeyHandle.S(ref provider);
			if (this.IsNativeApiUsed())
			{
				IntPtr handle = IntPtr.Zero;
				try
				{
					// If NativeCertApi.atj returns true, nothing further happens and the handle is
					// released in finally. If it returns false, NativeCertApi.H is tried with flag
					// 32 for the machine store. Only when that also throws is 221 raised.
					if (!NativeCertApi.atj(ref handle, keyName, provider, providerType, 16u))
					{
						try
						{
							NativeCertApi.H(keyName, (uint)((this.storeType != 1) ? 0 : 32));
							return;
						}
						catch (Exception)
						{
						}
						throw new SshException(221, "Could not delete keyset.");
					}
				}
				finally
				{
					if (handle != IntPtr.Zero)
					{
						NativeCertApi.atl(handle, 0u);
					}
				}
			}
			else
			{
				// Opening the named container with PersistKeyInCsp set to false and then clearing
				// the provider removes the key container from the CSP.
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters((int)providerType, provider, keyName));
				rsa.PersistKeyInCsp = false;
				rsa.Clear();
			}
		}

		internal async Task<string> CreateCsrAsync(string subject, string keyName)
		{
			try
			{
				ByteQueue attributes = new ByteQueue();
				ExtensionEntry extensions = null;
				// Every extension taken from the current certificate goes into the request first.
				// Then subject alternative names, key usage and extended key usage are added from
				// the request* fields.
				for (int i = 0; i < this.certificateExtensions.b(); i++)
				{
					CustomExtension extension = (CustomExtension)this.certificateExtensions[i];
					ExtensionEntry entry = new ExtensionEntry();
					entry.rA();
					entry.pS(extension.W());
					entry.n(extension.c());
					// The outer extension list is created only when the first entry arrives. When
					// no extension is added, the request carries no attributes at all.
					if (extensions == null)
					{
						extensions = new ExtensionEntry();
						extensions.rA();
					}
					extensions.pH(entry);
				}
				if (!ArrayHelper.jQ(this.requestSubjectAltNames))
				{
					ExtensionValue altNames = CertificateValidator.LC(this.requestSubjectAltNames);
					ExtensionEntry entry = new ExtensionEntry();
					entry.rA();
					entry.pS("2.5.29.17");
					entry.n(altNames.c());
					if (extensions == null)
					{
						extensions = new ExtensionEntry();
						extensions.rA();
					}
					extensions.pH(entry);
				}
				// Only a positive flags value adds key usage. Zero or a negative value leaves it
				// out.
				if (this.requestUsageFlags > 0)
				{
					ExtensionBuilder builder = new ExtensionBuilder();
					builder.o = ArrayHelper.T(this.requestUsageFlags, 2);
					ExtensionEntry entry = new ExtensionEntry();
					entry.rA();
					entry.pS("2.5.29.15");
					entry.n(builder.c());
					if (extensions == null)
					{
						extensions = new ExtensionEntry();
						extensions.rA();
					}
					extensions.pH(entry);
				}
				if (!ArrayHelper.jQ(this.requestExtendedKeyUsage))
				{
					ExtensionEntry entry = new ExtensionEntry();
					entry.rA();
					entry.pS("2.5.29.37");
					entry.n(CertificateValidator.BV(this.requestExtendedKeyUsage));
					if (extensions == null)
					{
						extensions = new ExtensionEntry();
						extensions.rA();
					}
					extensions.pH(entry);
				}
				if (extensions != null)
				{
					CsrRequestAttributes requestAttributes = new CsrRequestAttributes();
					CsrAttributeValue value = new CsrAttributeValue();
					value.U(extensions.rU());
					// The collected extensions are wrapped in a single attribute with OID
					// 1.2.840.113549.1.9.14, the PKCS#9 extension request.
					requestAttributes.R.j = "1.2.840.113549.1.9.14";
					requestAttributes.dhf.i(value);
					attributes.Add(requestAttributes);
				}
				KeyMaterial key = this.keys.W("CSRKey");
				if (key != null)
				{
					this.LogInfo("Using private key specified by the CSRKey setting.");
				}
				// Keys are tried in this order: the CSRKey entry, then an existing native key with
				// this name, then a newly generated key. A generated key is not added to keys.
				if (key == null)
				{
					if (Defaults.P() && NativeCertApi.S(keyName))
					{
						key = new KeyMaterial();
						byte[] keyBlob = NativeCertApi.J(keyName);
						CertificateValidator.g(key, keyBlob, false, false, "");
					}
					else
					{
						string algorithm = ArrayHelper.jQ(this.publicKeyAlgorithm) ? "RSA" : this.publicKeyAlgorithm;
						key = CertificateValidator.mn(this.cryptoProvider.Contains("DSS") ? "DSA" : algorithm, this.keyLength);
					}
				}
				CsrResult csr = CertificateValidator.J(key, subject, this.signatureAlgorithm, attributes);
				// The encoded request is returned as PEM text with the CERTIFICATE REQUEST label.
				// Any exception during the build becomes 285, keeping the inner exception.
				return ArrayHelper.jI(ArrayHelper.ToPem(csr.c(), "CERTIFICATE REQUEST"));
			}
			catch (Exception ex)
			{
				throw new SshException(ex, 285, ex.Message);
			}
		}

		/// <summary>
		/// The current certificate's backing store gets the first attempt through store.u. A
		/// non-empty result is returned at once. An exception there is only logged and an empty
		/// result is ignored; in both cases CertificateValidator.C signs with the current
		/// certificate, and only its failure throws 202.
		/// </summary>
		internal async Task<string> SignCsrAsync(byte[] csr, int serialNumber)
		{
			string result = "";
			CertificateStoreBase store = this.certificate.r();
			try
			{
				result = store.u(csr, serialNumber, this.validityOffset, this.validityDays, this.signatureAlgorithm);
				if (!ArrayHelper.jQ(result))
				{
					return result;
				}
			}
			catch (Exception ex)
			{
				this.LogInfo("CSR signing via Windows API failed: " + SshException.E(ex));
			}
			try
			{
				result = CertificateValidator.C(csr, serialNumber, this.validityOffset, this.validityDays, this.certificate, this.signatureAlgorithm);
			}
			catch (Exception ex)
			{
				throw new SshException(202, "CSR signing failed: " + SshException.E(ex));
			}
			return result;
		}

		internal async Task<string> ParseCertificateAsync(string data)
		{
			string[] info = new string[1];
			// The field is assigned directly rather than through SetCertificate, so
			// certificateExtensions keeps its earlier contents. gY places extra text in info[0],
			// which is returned.
			this.certificate = CertificateValidator.gY(data, info);
			return info[0];
		}

		internal async Task ImportSignedCsrAsync(byte[] signedCsr, string keyName)
		{
			if (!Defaults.P())
			{
				throw new SshException(702, "Functionality not available on " + PlatformInfo.H() + ".");
			}
			// The target store is opened from the current store settings before the input is
			// decoded. Input that begins with the "-----BEGIN PKCS7-----" text is decoded through
			// a type-12 Pkcs7Store, and the result of g() is imported.
			CertificateStoreBase store = this.OpenStore();
			if (ByteBuffer.q(signedCsr, ArrayHelper.jb("-----BEGIN PKCS7-----")))
			{
				this.LogInfo("Decoding signed CSR from PKCS#7 format.");
				Pkcs7Store pkcs7 = new Pkcs7Store();
				pkcs7.p(12, signedCsr, "");
				signedCsr = pkcs7.g();
			}
			try
			{
				this.LogInfo("Importing signed CSR into current certificate store.");
				store.u(signedCsr, keyName, this.cryptoProvider, this.keyType);
			}
			finally
			{
				// The store is closed in finally, so it is released even when the import fails.
				store.RK();
			}
			this.LogInfo("Successfully imported signed CSR into current certificate store.");
		}

		internal async Task<string> ListAllCertificatesAsync()
		{
			if (!this.IsNativeApiUsed())
			{
				throw new SshException(702, "Functionality not available on " + PlatformInfo.H() + ".");
			}
			// The first enumeration call passes flag 1 and every later call passes 0. base.y() is
			// called once for each container returned.
			uint contextFlags = 4026531840u;
			uint enumFlags = 1u;
			byte[] buffer = new byte[1000];
			// The last byte of the buffer is never offered to the native call, so it stays zero
			// and ReadNullTerminatedString always finds a terminator.
			int length = buffer.Length - 1;
			this.output = new StringWriter();
			NativeKeyHandle provider = new NativeKeyHandle();
			provider.b(this.cryptoProvider, null, contextFlags);
			string container = "";
			while (NativeCertApi.atk(provider.y(), 2u, buffer, ref length, enumFlags))
			{
				base.y();
				enumFlags = 0u;
				container = this.ReadNullTerminatedString(buffer);
				NativeKeyHandle key = new NativeKeyHandle();
				try
				{
					// Each container is opened and described twice, with key spec 1 and then 2. If
					// opening fails, a row with key spec 0, no algorithm and length 0 is written
					// instead.
					key.b(this.cryptoProvider, container, 0u);
					this.WriteKeyInfo(key, 1, container);
					this.WriteKeyInfo(key, 2, container);
				}
				catch
				{
					this.WriteKeyListEntry(container, 0, "", 0);
				}
				// The length is reset before each call because the native call takes it by
				// reference and may change it.
				length = buffer.Length - 1;
			}
			// Containers from the second enumeration are added after the first list, in the same
			// output.
			this.ListKeyContainers();
			return this.output.ToString();
		}

		private string ReadNullTerminatedString(byte[] buffer)
		{
			int length = ByteBuffer.V(buffer, new byte[1]);
			return ArrayHelper.jt(buffer, 0, length);
		}

		internal void ListKeyContainers()
		{
			IntPtr enumHandle = IntPtr.Zero;
			IntPtr position = IntPtr.Zero;
			try
			{
				enumHandle = NativeCertApi.H();
				string name = "";
				string algorithm = "";
				int keyLength = 0;
				int keySpec = 0;
				// Each entry found by the native enumeration becomes one key row. The handle is
				// released in finally only when one was obtained.
				while (NativeCertApi.S(enumHandle, ref position, 0u, ref name, ref algorithm, ref keyLength, ref keySpec))
				{
					this.WriteKeyListEntry(name, keySpec, algorithm, keyLength);
				}
			}
			finally
			{
				if (enumHandle != IntPtr.Zero)
				{
					NativeCertApi.a(enumHandle);
				}
			}
		}

		internal void WriteKeyInfo(NativeKeyHandle key, int keySpec, string container)
		{
			// A row is written only when key.r(keySpec) holds and key.g() is non-zero. The
			// algorithm name and key length keep "" and 0 when their native query returns false;
			// the length is read as an Int32 from the start of the buffer.
			if (key.r(keySpec) && key.g() != IntPtr.Zero)
			{
				int keyLength = 0;
				byte[] buffer = new byte[1000];
				int length = buffer.Length;
				string algorithm = "";
				if (NativeCertApi.R(key.g(), 7u, buffer, ref length, 0u))
				{
					algorithm = NativeCertApi.c(NativeCertApi.b(3u, buffer, 0));
				}
				if (NativeCertApi.R(key.g(), 9u, buffer, ref length, 0u))
				{
					keyLength = BitConverter.ToInt32(buffer, 0);
				}
				this.WriteKeyListEntry(container, keySpec, algorithm, keyLength);
			}
		}

		internal async Task ResetAsync()
		{
			this.Reset();
		}

		/// <summary>
		/// Sets the working defaults, which override several field initializers: keyType becomes 1,
		/// publicExponent 65537, store type 0 with store "MY", an empty password, no certificate,
		/// and a serial derived from DateTime.Now.Ticks. An existing KeyBlobSigner gets m() but is
		/// kept.
		/// </summary>
		private void Reset()
		{
			this.publicExponent = 65537;
			this.keyType = 1;
			this.SetCertificate(null);
			this.storeType = 0;
			this.storeContent = ArrayHelper.jw("MY");
			this.storePassword = "";
			this.reservedText = "";
			this.SetSerialNumber(DateTime.Now.Ticks.ToString());
			if (this.keyBlobSigner != null)
			{
				this.keyBlobSigner.m();
			}
		}

		internal async Task<string> ListCurrentUserStoresAsync()
		{
			if (!Defaults.P())
			{
				throw new SshException(702, "Functionality not available on " + PlatformInfo.H() + ".");
			}
			this.output = new StringWriter();
			if (this.IsNativeApiUsed())
			{
				// Native enumeration sends each store name through OnStoreEnumerated. On failure
				// base.y() runs and 279 is thrown with NativeCertApi.E(). The machine-store
				// variant differs only in flag 131072 and the registry root.
				if (!NativeCertApi.N(65536, IntPtr.Zero, IntPtr.Zero, this.storeEnumCallback))
				{
					base.y();
					throw new SshException(279, string.Format("Error enumerating certificate stores: {0}", NativeCertApi.E()));
				}
			}
			else
			{
				// Without the native API, the store names come from the registry under the current
				// user.
				this.ListRegistryStores(Registry.CurrentUser);
			}
			return this.output.ToString();
		}

		internal async Task<string> ListLocalMachineStoresAsync()
		{
			if (!Defaults.P())
			{
				throw new SshException(702, "Functionality not available on " + PlatformInfo.H() + ".");
			}
			this.output = new StringWriter();
			if (this.IsNativeApiUsed())
			{
				if (!NativeCertApi.N(131072, IntPtr.Zero, IntPtr.Zero, this.storeEnumCallback))
				{
					base.y();
					throw new SshException(279, string.Format("Error enumerating certificate stores: {0}", NativeCertApi.E()));
				}
			}
			else
			{
				this.ListRegistryStores(Registry.LocalMachine);
			}
			return this.output.ToString();
		}

		/// <summary>
		/// Lists the subkeys of Software\Microsoft\SystemCertificates under the given root. A
		/// missing key writes nothing, and each name goes through ArrayHelper.KeyName.
		/// </summary>
		private void ListRegistryStores(RegistryKey root)
		{
			RegistryKey registryKey = root.OpenSubKey("Software\\Microsoft\\SystemCertificates");
			if (registryKey == null)
			{
				return;
			}
			string[] subKeyNames = registryKey.GetSubKeyNames();
			for (int i = 0; i < subKeyNames.Length; i++)
			{
				string name = ArrayHelper.KeyName(subKeyNames[i]);
				this.WriteStoreName(name);
			}
		}

		internal async Task<string> ListStoreCertificatesAsync()
		{
			this.output = new StringWriter();
			// Store types 20 and 23 are read through a temporary KeyBlobSigner with the string
			// form of storeContent and the store password. Each certificate becomes one list row,
			// and m() runs in finally.
			if (this.storeType == 20 || this.storeType == 23)
			{
				if (!Defaults.P())
				{
					throw new SshException(702, "PKCS11 is not supported in no-Windows platform.");
				}
				KeyBlobSigner signer = new KeyBlobSigner(null, new object());
				try
				{
					signer.c(ArrayHelper.jF(this.storeContent), this.storePassword);
					ByteQueue certificates = signer.W();
					for (int i = 0; i < certificates.b(); i++)
					{
						CertificateData entry = (CertificateData)certificates.W(i);
						this.WriteCertificateList(entry.o(), entry.mo(), entry.mb(), entry.mH(), entry.ms());
					}
				}
				finally
				{
					signer.m();
				}
				return this.output.ToString();
			}
			CertificateStoreBase store = this.OpenStore();
			try
			{
				// The store writes its entries back through this object, which is passed to Rv.
				// The store is closed in finally.
				store.Rv(this);
			}
			finally
			{
				store.RK();
			}
			return this.output.ToString();
		}

		/// <summary>
		/// The checks run in a fixed order. Types 11 and 12 always get Pkcs7Store. Any other type
		/// goes to NativeWindowsStore when the native API is used. Otherwise 0 and 1 get
		/// ManagedWindowsStore, 6 and above get TrustStore, 2 and 3 get FileStore, and the rest
		/// throw 271. For example, type 7 without the native API gets TrustStore.
		/// </summary>
		private CertificateStoreBase OpenStore()
		{
			this.LogInfo("Opening certificate store: \nStore Type: " + CertificateValidator.dA(this.storeType) + "\nPassword: " + (string.IsNullOrEmpty(this.storePassword) ? "" : "********"));
			this.WriteCertificateContent(this.storeContent, "Store content");
			CertificateStoreBase store = null;
			if (this.storeType == 11 || this.storeType == 12)
			{
				store = new Pkcs7Store();
			}
			else if (this.IsNativeApiUsed())
			{
				store = new NativeWindowsStore();
			}
			else if (this.storeType == 0 || this.storeType == 1)
			{
				store = new ManagedWindowsStore();
			}
			else if (this.storeType >= 6)
			{
				store = new TrustStore();
			}
			else
			{
				if (this.storeType != 3 && this.storeType != 2)
				{
					throw new SshException(271, "Store type not supported.");
				}
				store = new FileStore();
			}
			store.p(this.storeType, this.storeContent, this.storePassword);
			this.LogInfo("Successfully opened certificate store.");
			return store;
		}

		/// <summary>
		/// Leaves status and info unchanged when the certificate's Wk() handle is zero. The
		/// provider pointer obtained from the context is released in finally.
		/// </summary>
		internal void GetKeyProviderInfo(ref int status, ref int info)
		{
			IntPtr provider = IntPtr.Zero;
			IntPtr context = this.certificate.Wk();
			if (context != IntPtr.Zero)
			{
				try
				{
					provider = NativeCertApi.i(context);
					NativeCertApi.KeyProviderInfo providerInfo = NativeCertApi.H(provider);
					status = providerInfo.N;
					info = providerInfo.E;
				}
				finally
				{
					if (provider != IntPtr.Zero)
					{
						NativeCertApi.m(provider);
					}
				}
			}
		}

		internal int EvaluateClientTrust(byte[][] chain)
		{
			return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(chain);
		}

		internal bool IsTrustFrameworkAvailable()
		{
			return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
		}

		/// <summary>
		/// Produces one status and info pair and writes it on every chain row. The native path
		/// takes them from the key provider. Otherwise status starts at 32, and CFLib, the CA
		/// bundle files or the Windows Root/CA stores may lower it. Rows go to the listener and are
		/// returned as text.
		/// </summary>
		internal async Task<string> CheckTrustChainAsync()
		{
			if (this.certificate == null)
			{
				throw new SshException(272, "A certificate must be specified prior to this operation.");
			}
			this.output = new StringWriter();
			int status = 0;
			int info = 0;
			CertificateData[] chain = this.certificate.c();
			if (this.IsNativeApiUsed())
			{
				this.GetKeyProviderInfo(ref status, ref info);
			}
			else
			{
				status = 32;
				if (!Defaults.P())
				{
					if (this.IsTrustFrameworkAvailable())
					{
						byte[][] encoded = new byte[chain.Length][];
						for (int i = 0; i < chain.Length; i++)
						{
							encoded[i] = chain[i].mT();
						}
						int trust = this.EvaluateClientTrust(encoded);
						// CFLib results 1 and 4 both count as trusted and become 0. Any other
						// value becomes the status, so 2 gives status 2.
						status = ((trust == 1 || trust == 4) ? 0 : trust);
					}
					else if (Environment.OSVersion.Platform == PlatformID.Unix && this.caCertFilePaths != null)
					{
						string[] paths = this.caCertFilePaths.Split(new char[]
						{
							';'
						});
						for (int i = 0; i < paths.Length; i++)
						{
							string path = paths[i];
							LocalFileInfo file = new LocalFileInfo(path);
							if (!file.q())
							{
								continue;
							}
							TrustStore trustStore = null;
							// The lock covers both the cache lookup and the loading, so two
							// threads cannot load the same bundle file at the same time. A cached
							// store is reused only while the value from file.o() still equals the
							// value recorded when it was loaded; otherwise the file is loaded
							// again and the entry replaced.
							lock (CertificateManager.trustStoreCache)
							{
								if (CertificateManager.trustStoreCache.ContainsKey(path))
								{
									TrustCacheEntry cached = (TrustCacheEntry)CertificateManager.trustStoreCache[path];
									if (cached.Modified == file.o())
									{
										trustStore = cached.Store;
									}
								}
								if (trustStore == null)
								{
									trustStore = new TrustStore();
									trustStore.p(6, ArrayHelper.jV(path), null);
									TrustCacheEntry entry = new TrustCacheEntry();
									entry.Store = trustStore;
									entry.Modified = file.o();
									if (CertificateManager.trustStoreCache.ContainsKey(path))
									{
										CertificateManager.trustStoreCache[path] = entry;
									}
									else
									{
										CertificateManager.trustStoreCache.Add(path, entry);
									}
								}
							}
							// The chain is walked from its last certificate to its first. A
							// subject match needs ByteBuffer.i to hold for the certificate's
							// encoding and the found entry; an issuer match uses
							// CertificateValidator.gS. The first match sets status to 0.
							for (int j = chain.Length - 1; j >= 0; j--)
							{
								CertificateData current = chain[j];
								TrustResult bySubject = null;
								try
								{
									// Lookup exceptions are swallowed so one failing lookup does
									// not stop the search. The issuer lookup below does the same.
									bySubject = trustStore.p(current.mo(), Defaults.Empty);
								}
								catch
								{
								}
								if (bySubject != null && !string.IsNullOrEmpty(bySubject.d()) && ByteBuffer.i(current.mT(), bySubject.q()))
								{
									status = 0;
									break;
								}
								TrustResult byIssuer = null;
								try
								{
									byIssuer = trustStore.p(current.mb(), Defaults.Empty);
								}
								catch
								{
								}
								if (byIssuer != null && !string.IsNullOrEmpty(byIssuer.d()) && CertificateValidator.gS(current.mT(), byIssuer.q()))
								{
									status = 0;
									break;
								}
							}
							// A trusted result stops the search at once, so later bundle files are
							// not opened.
							if (status == 0)
							{
								break;
							}
						}
					}
				}
				else
				{
					// On this path only the last certificate in the chain is looked up in the
					// stores, by subject and then by issuer.
					CertificateData root = chain[chain.Length - 1];
					ManagedWindowsStore store = new ManagedWindowsStore();
					string[] storeNames;
					// When Defaults.x() is true, only the "Root" store is searched.
					if (Defaults.x())
					{
						storeNames = new string[]
						{
							"Root"
						};
					}
					else
					{
						storeNames = new string[]
						{
							"Root",
							"CA"
						};
					}
					for (int i = 0; i < chain.Length; i++)
					{
						// Any certificate whose mN() is non-zero sets bit 1. That bit stays set
						// even when the root is later found.
						if (chain[i].mN() != 0)
						{
							status |= 1;
						}
					}
					int[] locations = new int[]
					{
						0,
						1
					};
					if (!this.searchMachineStore)
					{
						// new int[1] holds a single 0, so only location 0 is searched when
						// searchMachineStore is false.
						locations = new int[1];
					}
					for (int i = 0; i < locations.Length; i++)
					{
						int location = locations[i];
						bool found = false;
						for (int n = 0; n < storeNames.Length; n++)
						{
							store.p(location, ArrayHelper.jV(storeNames[n]), string.Empty);
							try
							{
								try
								{
									TrustResult bySubject = store.p(root.mo(), Defaults.Empty);
									if (bySubject != null && !string.IsNullOrEmpty(bySubject.d()) && ByteBuffer.i(root.mT(), bySubject.q()))
									{
										// AND with -33 clears only bit 32, the value set at the
										// start of this path. For example, status 33 becomes 1.
										status &= -33;
										found = true;
										break;
									}
									TrustResult byIssuer = store.p(root.mb(), Defaults.Empty);
									if (byIssuer != null && !string.IsNullOrEmpty(byIssuer.d()) && CertificateValidator.gS(root.mT(), byIssuer.q()))
									{
										status &= -33;
										found = true;
										break;
									}
								}
								catch
								{
								}
							}
							finally
							{
								// The one ManagedWindowsStore object is reopened with p for each
								// location and store name, and closed after each attempt.
								store.RK();
							}
						}
						if (found)
						{
							break;
						}
					}
				}
			}
			// Every certificate in the chain is reported with the same status and info values.
			for (int i = 0; i < chain.Length; i++)
			{
				CertificateData current = chain[i];
				this.WriteCertificateChain(current.q(), current.mo(), current.mb(), current.mH(), status, info);
			}
			return this.output.ToString();
		}

		/// <summary>
		/// Only NativeWindowsStore and ManagedWindowsStore backings can export with RO. Any other
		/// backing throws 288.
		/// </summary>
		private byte[] ExportPfx(string password)
		{
			CertificateStoreBase store = this.certificate.r();
			if (store is NativeWindowsStore)
			{
				return store.RO(password);
			}
			if (store is ManagedWindowsStore)
			{
				return store.RO(password);
			}
			throw new SshException(288, "Cannot export certificate to PFX.");
		}

		/// <summary>
		/// Writes each native store name into the output and the listener. Returning false ends the
		/// native enumeration.
		/// </summary>
		private bool OnStoreEnumerated(IntPtr storeName, uint flags, IntPtr storeInfo, IntPtr reserved, IntPtr argument)
		{
			this.WriteStoreName(Marshal.PtrToStringUni(storeName));
			// Enumeration continues only while lastError is null.
			return this.lastError == null;
		}

		internal void WriteCertificateChain(byte[] encoded, string subject, string issuer, string serialNumber, int trustStatus, int trustInfo)
		{
			if (this.listener != null)
			{
				this.listener.FireCertChain(encoded, subject, issuer, serialNumber, trustStatus, trustInfo);
			}
			// Trust status and info are written in hexadecimal, so a status of 33 appears as 21.
			this.output.WriteLine("{0}\t{1}\t{2}\t{3:x}\t{4:x}", new object[]
			{
				subject,
				issuer,
				serialNumber,
				trustStatus,
				trustInfo
			});
		}

		/// <summary>
		/// Writes the same fields that the listener receives as one tab-separated line, with
		/// hasPrivateKey printed as True or False.
		/// </summary>
		internal void WriteCertificateList(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey)
		{
			if (this.listener != null)
			{
				this.listener.FireCertList(encoded, subject, issuer, serialNumber, hasPrivateKey);
			}
			this.output.WriteLine("{0}\t{1}\t{2}\t{3}", new object[]
			{
				subject,
				issuer,
				serialNumber,
				hasPrivateKey
			});
		}

		internal void WriteKeyListEntry(string container, int keySpec, string algorithm, int keyLength)
		{
			if (this.listener != null)
			{
				this.listener.FireKeyList(container, keySpec, algorithm, keyLength);
			}
			this.output.WriteLine("{0}\t{1}\t{2}\t{3}", new object[]
			{
				container,
				keySpec,
				algorithm,
				keyLength
			});
		}

		/// <summary>
		/// Errors reach only the listener, and nothing is written to output.
		/// </summary>
		public override void ReportError(int code, string description)
		{
			if (this.listener != null)
			{
				this.listener.FireError(code, description);
			}
		}

		internal void WriteStoreName(string name)
		{
			if (this.listener != null)
			{
				this.listener.FireStoreList(name);
			}
			this.output.WriteLine(name);
		}

		internal void WriteLog(int level, string message, string logType)
		{
			if (this.listener != null)
			{
				this.listener.FireLog(level, message, logType);
			}
		}

		/// <summary>
		/// At logLevel 3 or higher, content that names an existing file is replaced by the file's
		/// data from CertificateValidator.Bq. The bytes go through ArrayHelper.x(1, ...) when jp
		/// holds, and the result is logged at level 3 under "Certificate Store".
		/// </summary>
		public void WriteCertificateContent(byte[] content, string label)
		{
			if (this.logLevel < 3)
			{
				return;
			}
			if (File.Exists(ArrayHelper.jF(content)))
			{
				content = CertificateValidator.Bq(ArrayHelper.jF(content));
			}
			if (ArrayHelper.jp(content))
			{
				content = ArrayHelper.x(1, content);
			}
			this.Log(3, label + ": \n" + ArrayHelper.jI(content), "Certificate Store");
		}

		public void LogInfo(string message)
		{
			this.Log(1, message, "Info");
		}

		/// <summary>
		/// A message above logLevel is dropped. One trailing CRLF is removed before forwarding, so
		/// "done\r\n" is sent as "done" and "done\r\n\r\n" keeps one CRLF.
		/// </summary>
		public void Log(int level, string message, string logType)
		{
			if (level > this.logLevel)
			{
				return;
			}
			if (message.EndsWith("\r\n", StringComparison.Ordinal))
			{
				message = message.Substring(0, message.Length - 2);
			}
			this.WriteLog(level, message, logType);
		}

		/// <summary>
		/// Used only to label importCertAction in the import log. Values outside 1 to 7 get a fixed
		/// text.
		/// </summary>
		private string GetImportActionName(int action)
		{
			switch (action)
			{
			case 1:
				return "CERT_STORE_ADD_NEW";
			case 2:
				return "CERT_STORE_ADD_USE_EXISTING ";
			case 3:
				return "CERT_STORE_ADD_REPLACE_EXISTING";
			case 4:
				return "CERT_STORE_ADD_ALWAYS";
			case 5:
				return "CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES";
			case 6:
				return "CERT_STORE_ADD_NEWER";
			case 7:
				return "CERT_STORE_ADD_NEWER_INHERIT_PROPERTIES";
			default:
				return "Unknown import certificate action value.";
			}
		}

		/// <summary>
		/// Changes the first entry with a matching OID: a null or empty value removes it, and any
		/// other value replaces its bytes. When no entry matches, a new non-critical entry is
		/// appended, even for a null value.
		/// </summary>
		private void SetCustomExtension(string oid, byte[] value)
		{
			for (int i = 0; i < this.customExtensions.b(); i++)
			{
				CustomExtension extension = (CustomExtension)this.customExtensions.H(i);
				if (oid.Equals(extension.W()))
				{
					if (value == null || value.Length == 0)
					{
						this.customExtensions.F(i);
					}
					else
					{
						((CustomExtension)this.customExtensions.W(i)).W(value);
					}
					return;
				}
			}
			this.customExtensions.Add(new CustomExtension(oid, value, false));
		}

		/// <summary>
		/// Returns the value of the first entry whose OID matches, or null when none does.
		/// </summary>
		private byte[] GetCustomExtension(string oid)
		{
			for (int i = 0; i < this.customExtensions.b(); i++)
			{
				CustomExtension extension = (CustomExtension)this.customExtensions.W(i);
				if (oid.Equals(extension.W()))
				{
					return extension.c();
				}
			}
			return null;
		}

		/// <summary>
		/// Cache entry for one CA bundle path: the loaded TrustStore and the file.o() value read
		/// when it was loaded.
		/// </summary>
		private sealed class TrustCacheEntry
		{
			public TrustStore Store;

			public long Modified;
		}
	}
}
