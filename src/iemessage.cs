using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace Solvelin.AIEBrowser
{
	// One message between aiehost and its parent, carried as XML in WM_COPYDATA.
	public class iemessage
	{
		public enum Op { AttachParent, AttachOwner, Navigate, EvalScript, Notification, Refresh, Forward, Back, SetMenu, KeyDown, AddressChanged, SpecialAce, HTMLNotify, MenuItemClicked };
		public enum Notification { KeepAlive };

		private static XmlSerializer s_Serializer = new XmlSerializer(typeof(iemessage));

		public Op Command { get; set; }
		// The parent window's handle; the modifier keys of a KeyDown.
		public long LongParam { get; set; }
		// The owner's process id, the ARGB background colour, or a key's value.
		public int IntParam { get; set; }
		// A URL, a script, a menu in XML, a menu item's name or a page's text.
		public string StrParam { get; set; }
		public Notification NotifyCode { get; set; }

		#region factories
		public static iemessage FKeyDown(int keyValue, int modifiers)
		{
			return new iemessage { Command = Op.KeyDown, IntParam = keyValue, LongParam = modifiers };
		}

		public static iemessage AddressChanged(string url)
		{
			return new iemessage { Command = Op.AddressChanged, StrParam = url };
		}

		public static iemessage SpecialAce(string url)
		{
			return new iemessage { Command = Op.SpecialAce, StrParam = url };
		}

		public static iemessage HTMLNotify(string text)
		{
			return new iemessage { Command = Op.HTMLNotify, StrParam = text };
		}

		public static iemessage MenuItemClicked(string name)
		{
			return new iemessage { Command = Op.MenuItemClicked, StrParam = name };
		}
		#endregion factories

		#region xml
		public string ToXml()
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			StringWriter sw = new StringWriter();
			using (XmlWriter w = XmlWriter.Create(sw, settings))
				s_Serializer.Serialize(w, this);
			return sw.ToString();
		}

		public static iemessage FromXml(string xml)
		{
			return (iemessage)s_Serializer.Deserialize(new StringReader(xml));
		}

		// Builds a menu from <menu><item name="..." text="..."/></menu>; null when the text isn't XML.
		public static ContextMenuStrip DeserializeMenuStrip(string xml, EventHandler click)
		{
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch
			{
				return null;
			}
			ContextMenuStrip ms = new ContextMenuStrip();
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("item"))
			{
				ToolStripMenuItem ti = new ToolStripMenuItem(e.GetAttribute("text"));
				ti.Name = e.GetAttribute("name");
				ti.Click += click;
				ms.Items.Add(ti);
			}
			return ms;
		}
		#endregion xml
	}
}
