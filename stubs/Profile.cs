// Stand-in for the outside settings library "Profile", which can't be had here.
// RegistryProfile reads values under HKEY_CURRENT_USER\Software\Hardware\<section> (Mono keeps
// the registry in files); it writes nothing. Xml reads the program's XML profile: the file named
// like the program's configuration file with ".xml" in place of ".config".
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace Profile
{
	public class RegistryProfile
	{
		public RegistryProfile(bool readOnly)
		{
		}

		/// <summary>
		/// The value as a string, or "" when the key or the value is absent.
		/// </summary>
		public object GetValue(string section, string entry)
		{
			using(RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Hardware\" + section))
			{
				object value = key == null ? null : key.GetValue(entry);
				return value == null ? "" : value.ToString();
			}
		}
	}

	public class Xml
	{
		/// <summary>
		/// The root element's child named section, or null when the file or the element is missing.
		/// </summary>
		public XmlNode GetSectionNode(string section)
		{
			string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			string name = Path.ChangeExtension(config, ".xml");
			if(!File.Exists(name))
				return null;
			XmlDocument doc = new XmlDocument();
			doc.Load(name);
			return doc.DocumentElement == null ? null : doc.DocumentElement[section];
		}
	}
}
