/*
 * Loads one XML file into memory in the constructor and saves it only when Save is called.
 * GetValue and SetValue turn values to and from invariant-culture text and hand the key to the
 * virtual Read and Write. Here a key is an element name, while AppConfigFile reads and writes the
 * value attribute of appSettings add entries instead.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using VALSAFEN.SharedContext.Logging;

namespace DorbeVex.Common.Xml
{
	/// <summary>
	/// An XML settings file; a key is an element's name.
	/// </summary>
	public class XmlFile
	{
		/// <summary>
		/// With XmlResolver null, a DTD or external entity the file refers to is not fetched while
		/// loading.
		/// </summary>
		protected readonly XmlDocument Document = new XmlDocument { XmlResolver = null };
		protected readonly ILog Log;

		public XmlFile(string path, ILog log)
		{
			Log = log ?? new NullLogger();
			Document.Load(path);
		}

		public T GetValue<T>(string key)
		{
			string text = Read(key);
			if (text == null)
			{
				Log.Warn("No value for {0}", key);
				return default(T);
			}
			// Text is parsed with invariant culture, so "1.5" becomes 1.5 on any machine; text
			// that does not parse as T throws here.
			return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
		}

		public void SetValue<T>(string key, T value)
		{
			Write(key, Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public void Save(string path)
		{
			Document.Save(path);
		}

		protected virtual string Read(string key)
		{
			return Element(key)?.InnerText;
		}

		protected virtual void Write(string key, string value)
		{
			// A key found nowhere in the document is added as a new child of the root element.
			XmlElement element = Element(key) ?? (XmlElement)Document.DocumentElement.AppendChild(Document.CreateElement(key));
			element.InnerText = value;
		}

		private XmlElement Element(string key)
		{
			// The search covers every depth, so when two elements share a name the first in
			// document order is the one read and written.
			return Document.GetElementsByTagName(key).OfType<XmlElement>().FirstOrDefault();
		}
	}

	/// <summary>
	/// A .NET app config; a key is an appSettings entry.
	/// </summary>
	public class AppConfigFile : XmlFile
	{
		public AppConfigFile(string path, ILog log) : base(path, log)
		{
		}

		protected override string Read(string key)
		{
			return Entry(key)?.GetAttribute("value");
		}

		protected override void Write(string key, string value)
		{
			XmlElement entry = Entry(key);
			if (entry == null)
			{
				XmlNode settings = Document.SelectSingleNode("/configuration/appSettings") ?? Document.DocumentElement.AppendChild(Document.CreateElement("appSettings"));
				entry = (XmlElement)settings.AppendChild(Document.CreateElement("add"));
				entry.SetAttribute("key", key);
			}
			entry.SetAttribute("value", value);
		}

		private XmlElement Entry(string key)
		{
			// Keys match case-sensitively; with duplicate keys the first add entry wins.
			return Document.SelectNodes("/configuration/appSettings/add").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("key") == key);
		}
	}
}
