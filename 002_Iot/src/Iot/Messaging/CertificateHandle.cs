using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Iot.Messaging
{
	/// <summary>
	/// A certificate or key: either its encoded form, or where to find it (store type, store name,
	/// file or blob, password) and which one (subject, "*" for the first). Store types: 0 user store,
	/// 1 machine store, 2 PFX file, 3 PFX blob, 6 PEM file, 8 certificate file, 9 certificate blob,
	/// 10 SSH public key blob, 13 SSH public key file, 14 PPK file.
	/// </summary>
	internal class CertificateHandle
	{
		private int storeType;
		private byte[] store;
		private string password = "";
		private string subject = "";
		private X509Certificate2 certificate;
		private static readonly object[] lastStore = new object[2];

		/// <summary>A certificate blob (DER or PEM).</summary>
		public CertificateHandle(byte[] encoded)
		{
			storeType = 9;
			store = encoded;
		}

		/// <summary>A certificate file (.cer/.der, DER or PEM).</summary>
		public CertificateHandle(string file)
			: this(8, file, "", "*")
		{
		}

		public CertificateHandle(int storeType, string store, string password, string subject)
			: this(storeType, EncodingHelper.StringToLatin1Bytes(store ?? ""), password, subject)
		{
		}

		public CertificateHandle(int storeType, byte[] store, string password, string subject)
		{
			this.storeType = storeType;
			this.store = store;
			this.password = password ?? "";
			this.subject = subject ?? "";
		}

		/// <summary>The store type.</summary>
		public int GetStoreType()
		{
			return storeType;
		}

		/// <summary>The store: its name, the file name, or the blob.</summary>
		public byte[] GetStore()
		{
			return store;
		}

		/// <summary>The password.</summary>
		public string GetPassword()
		{
			return password;
		}

		/// <summary>The subject the certificate was chosen by.</summary>
		public string GetSubject()
		{
			return subject;
		}

		public string GetIssuer()
		{
			return GetCertificate().Issuer;
		}

		/// <summary>The expiration date as "dd-MMM-yyyy HH:mm:ss" (invariant culture).</summary>
		public string GetExpirationDate()
		{
			return GetCertificate().NotAfter.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The key as text: the key blocks of a PEM file, or the public key of a PPK file in
		/// OpenSSH form.
		/// </summary>
		public string GetKeyText()
		{
			if (storeType == 6)
				return PemBlocks(ReadSource(), false);
			if (storeType == 14)
				return ReadPpkPublicKey(EncodingHelper.Latin1BytesToString(ReadSource()));
			return "";
		}

		/// <summary>
		/// The data as text bytes: the certificate blocks of a PEM file, the certificate of types 8
		/// and 9 in PEM form, or the SSH public key line of types 10 and 13.
		/// </summary>
		public byte[] GetData()
		{
			switch (storeType)
			{
				case 6:
					return EncodingHelper.StringToLatin1Bytes(PemBlocks(ReadSource(), true));
				case 8:
				case 9:
					return EncodingHelper.StringToLatin1Bytes("-----BEGIN CERTIFICATE-----\r\n"
						+ Convert.ToBase64String(GetCertificate().RawData, Base64FormattingOptions.InsertLineBreaks)
						+ "\r\n-----END CERTIFICATE-----");
				case 10:
				case 13:
					return EncodingHelper.StringToLatin1Bytes(ReadSshPublicKey(EncodingHelper.Latin1BytesToString(ReadSource())));
				default:
					return new byte[0];
			}
		}

		/// <summary>
		/// The certificate, with its private key where the source holds one.
		/// </summary>
		internal X509Certificate2 GetCertificate()
		{
			if (certificate != null)
				return certificate;
			if (storeType == 6 || storeType == 8 || storeType == 9)
				return certificate = new X509Certificate2(DecodeCertificate(ReadSource()));
			X509Certificate2Collection found = ReadStore(storeType, store, password, false);
			foreach (X509Certificate2 candidate in found)
			{
				if (subject == "*" ? candidate.HasPrivateKey : candidate.Subject == subject)
					return certificate = candidate;
			}
			foreach (X509Certificate2 candidate in found)
			{
				if (subject != "*" && Matches(candidate))
					return certificate = candidate;
			}
			throw new AmqpException(281, "No certificate matching '" + subject + "' was found.");
		}

		/// <summary>
		/// The certificates of a store (types 0-3). The last store read is kept, so that the handles
		/// of one listing do not each read it again; reload reads it anew.
		/// </summary>
		internal static X509Certificate2Collection ReadStore(int storeType, byte[] store, string password, bool reload)
		{
			string key = storeType + "\n" + EncodingHelper.Latin1BytesToString(store) + "\n" + password;
			lock (lastStore)
			{
				if (!reload && key == (string)lastStore[0])
					return (X509Certificate2Collection)lastStore[1];
			}
			X509Certificate2Collection found = new X509Certificate2Collection();
			try
			{
				switch (storeType)
				{
					case 0:
					case 1:
						X509Store x509Store = new X509Store(EncodingHelper.Latin1BytesToString(store), storeType == 0 ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
						x509Store.Open(OpenFlags.ReadOnly);
						found.AddRange(x509Store.Certificates);
						x509Store.Close();
						break;
					case 2:
						found.Import(EncodingHelper.Latin1BytesToString(store), password, X509KeyStorageFlags.Exportable);
						break;
					case 3:
						found.Import(store, password, X509KeyStorageFlags.Exportable);
						break;
					default:
						throw new AmqpException(280, "A key of store type " + storeType + " is not a certificate.");
				}
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new AmqpException(ex, 280, "Cannot open the certificate store: " + ex.Message);
			}
			lock (lastStore)
			{
				lastStore[0] = key;
				lastStore[1] = found;
			}
			return found;
		}

		private bool Matches(X509Certificate2 candidate)
		{
			return candidate.Subject == subject || candidate.GetNameInfo(X509NameType.SimpleName, false) == subject
				|| candidate.Subject.IndexOf(subject, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>The file's contents for the file types, else the blob.</summary>
		private byte[] ReadSource()
		{
			switch (storeType)
			{
				case 2:
				case 6:
				case 8:
				case 13:
				case 14:
					return File.ReadAllBytes(EncodingHelper.Latin1BytesToString(store));
				default:
					return store;
			}
		}

		/// <summary>DER from the first PEM certificate block, or the data itself when it has none.</summary>
		private static byte[] DecodeCertificate(byte[] data)
		{
			if (EncodingHelper.Latin1BytesToString(data).IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal) < 0)
				return data;
			string text = PemBlocks(data, true);
			int start = text.IndexOf('\n') + 1;
			return Convert.FromBase64String(text.Substring(start, text.IndexOf("-----END", start) - start));
		}

		/// <summary>The PEM blocks that are (or, with certificates false, are not) certificates.</summary>
		private static string PemBlocks(byte[] data, bool certificates)
		{
			string text = EncodingHelper.Latin1BytesToString(data).Replace("\r\n", "\n");
			StringBuilder blocks = new StringBuilder();
			bool any = false;
			int begin;
			for (int at = 0; (begin = text.IndexOf("-----BEGIN ", at, StringComparison.Ordinal)) >= 0; )
			{
				int end = text.IndexOf("-----END ", begin, StringComparison.Ordinal);
				if (end < 0)
					break;
				at = text.IndexOf("-----", end + 9, StringComparison.Ordinal);
				at = at < 0 ? text.Length : at + 5;
				any = true;
				if ((string.CompareOrdinal(text, begin, "-----BEGIN CERTIFICATE-----", 0, 27) == 0) == certificates)
					blocks.Append(blocks.Length > 0 ? "\r\n" : "").Append(text.Substring(begin, at - begin).Replace("\n", "\r\n"));
			}
			if (!any)
				throw new AmqpException(282, "No PEM data was found.");
			return blocks.ToString();
		}

		/// <summary>The public key of a PuTTY key file as "algorithm base64 comment".</summary>
		private static string ReadPpkPublicKey(string text)
		{
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			if (!lines[0].StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
				throw new AmqpException(283, "Not a PuTTY private key file.");
			string algorithm = lines[0].Substring(lines[0].IndexOf(':') + 1).Trim();
			string comment = "";
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].StartsWith("Comment:", StringComparison.Ordinal))
					comment = lines[i].Substring(8).Trim();
				else if (lines[i].StartsWith("Public-Lines:", StringComparison.Ordinal))
				{
					int count = int.Parse(lines[i].Substring(13).Trim(), CultureInfo.InvariantCulture);
					string key = string.Join("", lines, i + 1, count);
					Convert.FromBase64String(key);
					return (algorithm + " " + key + " " + comment).Trim();
				}
			}
			throw new AmqpException(283, "The PuTTY key file has no public key.");
		}

		/// <summary>
		/// The first key line of OpenSSH public key text ("algorithm base64 [comment]"), checked
		/// against the algorithm named inside the key.
		/// </summary>
		private static string ReadSshPublicKey(string text)
		{
			foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
			{
				string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0 || parts[0].StartsWith("#", StringComparison.Ordinal))
					continue;
				byte[] blob = new byte[0];
				try
				{
					blob = Convert.FromBase64String(parts.Length > 1 ? parts[1] : "");
				}
				catch (FormatException)
				{
				}
				int length = blob.Length >= 4 ? (blob[0] << 24) | (blob[1] << 16) | (blob[2] << 8) | blob[3] : -1;
				if (length < 0 || length > blob.Length - 4 || Encoding.ASCII.GetString(blob, 4, length) != parts[0])
					throw new AmqpException(284, "Not an SSH public key.");
				return line.Trim();
			}
			throw new AmqpException(284, "No SSH public key was found.");
		}
	}
}
