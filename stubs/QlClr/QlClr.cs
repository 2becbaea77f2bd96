// Replacement for the OTP library (QlClr.Otp, .Rsa, .Hotp), holding only what the page calls. It leaves out
// token hardware, seed storage and code generation: it lists two software modules, one RSA SecurID and one
// OATH, checks what an import is given and names the token. An .sdtid file's seeds are not decrypted: a
// protected file carries the hex SHA-256 of its password in TKNHeader/PasswordHash. The CTKIP provisioning
// server is not rebuilt: a CTKIP import only checks the server URL and the activation code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using QlClr.Otp.Rsa;

namespace QlClr.Otp
{
	public enum ModuleType { Unknown, Rsa, Oath }

	public enum ModuleStorageType { Unknown }

	// Unknown means any; the storage type and the flags don't narrow the two software modules
	public class ModuleFilter
	{
		private ModuleType _type;

		public ModuleFilter(ModuleType type, ModuleStorageType storageType, bool software, bool hardware)
		{
			_type = type;
		}

		internal bool Passes(Module module)
		{
			return _type == ModuleType.Unknown || _type == module.Type;
		}
	}

	public class Module
	{
		private string _name;
		private string _description;
		private int _priority;
		private ModuleType _type;
		private Icon _icon16;
		private Icon _icon32;
		private Icon _icon48;

		private Module(string name, string description, int priority, ModuleType type, Icon icon)
		{
			_name = name;
			_description = description;
			_priority = priority;
			_type = type;
			_icon16 = new Icon(icon, 16, 16);
			_icon32 = new Icon(icon, 32, 32);
			_icon48 = new Icon(icon, 48, 48);
		}

		// The installed modules
		private static Module[] _modules = new Module[]
		{
			new Module("RSA SecurID", "Software RSA SecurID tokens", 1, ModuleType.Rsa, SystemIcons.Shield),
			new Module("OATH", "Software OATH HOTP tokens", 2, ModuleType.Oath, SystemIcons.Application),
		};

		public string Name
		{
			get { return _name; }
		}
		public string Description
		{
			get { return _description; }
		}
		public int Priority
		{
			get { return _priority; }
		}
		public ModuleType Type
		{
			get { return _type; }
		}
		public IntPtr Icon16
		{
			get { return _icon16.Handle; }
		}
		public IntPtr Icon32
		{
			get { return _icon32.Handle; }
		}
		public IntPtr Icon48
		{
			get { return _icon48.Handle; }
		}

		// The modules whose type passes the filter
		public static List<Module> ListModules(ModuleFilter filter)
		{
			return new List<Module>(Array.FindAll(_modules, filter.Passes));
		}

		public static bool IsSomeAvailable()
		{
			return ListModules(new ModuleFilter(ModuleType.Unknown, ModuleStorageType.Unknown, true, true)).Count > 0;
		}
	}

	public class Token
	{
		private string _name;

		public Token(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}
	}

	public class TokenCreator
	{
		// The seed is hex digits in pairs
		public Token ImportOath(Module module, string name, string seed, ulong sequence)
		{
			if (seed.Length == 0 || seed.Length % 2 != 0 || !Array.TrueForAll(seed.ToCharArray(), Uri.IsHexDigit))
				throw new FormatException("The seed must be hexadecimal digits in pairs.");
			return new Token(name);
		}

		public Token ImportRsaSecurid(Module module, string name, bool ctkip, string source, string password, string serial, bool deleteSdtid)
		{
			// By CTKIP: the server URL and the activation code
			if (ctkip)
			{
				Uri url;
				if (!Uri.TryCreate(source, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
					throw new UriFormatException(String.Format("'{0}' is no http or https server URL.", source));
				if (String.IsNullOrEmpty(password))
					throw new ArgumentException("The activation code is empty.");
				return new Token(name);
			}

			// From the file: the token of that serial, or the only one
			List<SdtidTokenInfo> tokens = SdtidHelper.GetSdtidTokenInfo(source, password);
			SdtidTokenInfo token;
			if (serial.Length == 0)
			{
				if (tokens.Count != 1)
					throw new InvalidOperationException(String.Format("The file holds {0} tokens: choose one.", tokens.Count));
				token = tokens[0];
			}
			else
			{
				token = tokens.Find(t => t.mSerialNr == serial);
				if (token == null)
					throw new InvalidOperationException(String.Format("The file holds no token {0}.", serial));
			}

			// The file is no longer needed
			if (deleteSdtid)
				File.Delete(source);
			return new Token(name);
		}
	}
}

namespace QlClr.Otp.Rsa
{
	public class SdtidTokenInfo
	{
		public string mSerialNr;
		public string mUserName;
	}

	// An .sdtid file: TKNBatch holding a TKNHeader and one TKN (SN, UserLogin) a token
	public static class SdtidHelper
	{
		public static bool IsSdtidPasswordProtected(string file)
		{
			return GetPasswordHash(XDocument.Load(file)) != null;
		}

		public static List<SdtidTokenInfo> GetSdtidTokenInfo(string file, string password)
		{
			// A protected file opens only with its password
			XDocument doc = XDocument.Load(file);
			string hash = GetPasswordHash(doc);
			if (hash != null)
			{
				byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(password));
				if (!String.Equals(hash, BitConverter.ToString(digest).Replace("-", ""), StringComparison.OrdinalIgnoreCase))
					throw new UnauthorizedAccessException("The password of the file is wrong.");
			}

			// One entry a token
			List<SdtidTokenInfo> tokens = new List<SdtidTokenInfo>();
			foreach (XElement tkn in doc.Root.Elements("TKN"))
				tokens.Add(new SdtidTokenInfo() { mSerialNr = (string)tkn.Element("SN"), mUserName = (string)tkn.Element("UserLogin") });
			return tokens;
		}

		private static string GetPasswordHash(XDocument doc)
		{
			if (doc.Root.Name != "TKNBatch")
				throw new FormatException("The file is no SDTID file.");
			XElement header = doc.Root.Element("TKNHeader");
			return header == null ? null : (string)header.Element("PasswordHash");
		}
	}
}

namespace QlClr.Otp.Hotp
{
	public class OathHelper
	{
		// 20 random bytes as 40 hex digits
		public string GenerateSeed()
		{
			byte[] seed = new byte[20];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(seed);
			return BitConverter.ToString(seed).Replace("-", "");
		}
	}
}
