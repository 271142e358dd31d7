using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using LORDALIX.Logging;

namespace LORDALIX.Licensing
{
	/// <summary>
	/// A product licence. The licence string is base64 of an XML document:
	/// &lt;LordalixLicense&gt;&lt;Data ProductId="…"&gt;&lt;License&gt;&lt;Module Id="…" Name="…" ValidUntil="…"/&gt;…&lt;/License&gt;…&lt;/Data&gt;&lt;Signature&gt;base64&lt;/Signature&gt;&lt;/LordalixLicense&gt;.
	/// It is valid only when it belongs to this product, its signature over the Data element verifies
	/// with the product's public key and every License entry validates; only then are the modules filled.
	/// </summary>
	public abstract class cLordalixLicenseBase
	{
		/// <summary>
		/// RSA public key (XML form) that verifies licence signatures. It is not part of these
		/// sources, so no signature verifies and every licence is refused.
		/// </summary>
		private static readonly string VerificationKeyXml = null;

		public Guid ProductId { get; private set; }
		public bool IsValid { get; private set; } = false;
		public Dictionary<Guid, cLordalixLicenseModule> Modules { get; } = new Dictionary<Guid, cLordalixLicenseModule>();

		protected cLordalixLicenseBase(Guid ProductId)
		{
			this.ProductId = ProductId;
		}

		protected abstract cLordalixLicenseBaseEntry CreateLicenseEntry();

		public bool LoadFromString(string LicenseString)
		{
			IsValid = false;
			Modules.Clear();
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(LicenseString.Trim())));
				XmlElement data = doc.SelectSingleNode("/LordalixLicense/Data") as XmlElement;
				if (data == null || !Guid.TryParse(data.GetAttribute("ProductId"), out Guid productId) || productId != ProductId)
				{
					cLogManager.LogEntry("License does not belong to product " + ProductId, LogLevels.Warning);
					return false;
				}
				string signature = doc.SelectSingleNode("/LordalixLicense/Signature")?.InnerText;
				if (!VerifySignature(Encoding.UTF8.GetBytes(data.OuterXml), signature))
				{
					cLogManager.LogEntry("License signature could not be verified", LogLevels.Warning);
					return false;
				}
				List<cLordalixLicenseBaseEntry> entries = new List<cLordalixLicenseBaseEntry>();
				foreach (XmlNode node in data.SelectNodes("License"))
				{
					cLordalixLicenseBaseEntry entry = CreateLicenseEntry();
					if (!entry.LoadModules(node) || !entry.LoadProductInfo(node) || !entry.Validate())
					{
						cLogManager.LogEntry("License entry is not valid", LogLevels.Warning);
						return false;
					}
					entries.Add(entry);
				}
				if (entries.Count == 0) return false;
				foreach (cLordalixLicenseBaseEntry entry in entries)
					foreach (cLordalixLicenseModule module in entry.Modules)
						Modules[module.Id] = module;
				IsValid = true;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Warning, "License could not be read");
			}
			return IsValid;
		}

		private static bool VerifySignature(byte[] Data, string Signature)
		{
			if (VerificationKeyXml == null || string.IsNullOrEmpty(Signature)) return false;
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(VerificationKeyXml);
				return rsa.VerifyData(Data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Signature));
			}
		}
	}

	/// <summary>
	/// One licensed module.
	/// </summary>
	public class cLordalixLicenseModule
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public DateTime ValidUntil { get; set; }
	}

	/// <summary>
	/// One License entry of a licence: its modules and the product specific information.
	/// </summary>
	public class cLordalixLicenseBaseEntry
	{
		public List<cLordalixLicenseModule> Modules { get; } = new List<cLordalixLicenseModule>();

		internal bool LoadModules(XmlNode LicenseNode)
		{
			foreach (XmlElement m in LicenseNode.SelectNodes("Module"))
				Modules.Add(new cLordalixLicenseModule
				{
					Id = Guid.Parse(m.GetAttribute("Id")),
					Name = m.GetAttribute("Name"),
					ValidUntil = DateTime.Parse(m.GetAttribute("ValidUntil"), CultureInfo.InvariantCulture)
				});
			return Modules.Count > 0;
		}

		/// <summary>
		/// An entry is valid while none of its modules has expired.
		/// </summary>
		public virtual bool Validate() => Modules.TrueForAll(m => m.ValidUntil >= DateTime.Today);

		public virtual bool LoadProductInfo(XmlNode LicenseNode) => true;
	}
}
