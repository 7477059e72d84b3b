/*
 * Reads one transfer folder's settings from an XML element into properties: enabled, archive and
 * overwrite flags, source, target and archive paths, a filename filter and a storage type. The
 * constructor hands the element to a private initializer, which uses two helpers for child-element
 * text and boolean attributes. A null element leaves every property at its default, so
 * FilenameFilter stays null. ConfigurationComplete then checks that the required paths are set.
 */
using System;
using System.Xml;
using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
	/// <summary>
	/// Base class for up- and download transfer folders.
	/// </summary>
	public abstract class TransferFolder
	{
		public String SourceFolder { get; set; }
		public String TargetFolder { get; set; }
		public String ArchiveFolder { get; set; }

		public String Name { get; set; }

		public bool IsEnabled { get; set; }
		public bool DoArchive { get; set; }
		public bool DoOverwrite { get; set; }

		public FilenameFilter FilenameFilter { get; private set; }

		public CloudStorageType StorageType { get; set; }

		public TransferFolder(XmlElement folderConfig)
		{
			initialize(folderConfig);
		}

		/// <summary>
		/// Check whether the basic configuration is set. Only the source
		/// and target might be missing, in which case the configuration is not complete.
		/// </summary>
		/// <returns>true if complete, false if not</returns>
		public bool ConfigurationComplete()
		{
			if (String.IsNullOrWhiteSpace(SourceFolder))
				return false;
			if (String.IsNullOrWhiteSpace(TargetFolder))
				return false;
			// An archive path is required only when archiving is switched on.
			if (DoArchive && String.IsNullOrWhiteSpace(ArchiveFolder))
				return false;
			return true;
		}

		private void initialize(XmlElement folderConfig)
		{
			if (folderConfig == null)
				return;

			this.Name = folderConfig.GetAttribute("name");
			// GetAttribute returns an empty string for a missing attribute, so enabled and
			// overwrite default to true; only "false" in any letter case turns them off. For
			// example, enabled="no" still gives true. Archive works the other way and needs
			// "true".
			this.IsEnabled = !String.Equals(Boolean.FalseString, folderConfig.GetAttribute("enabled"), StringComparison.InvariantCultureIgnoreCase);
			this.DoArchive = String.Equals(Boolean.TrueString, folderConfig.GetAttribute("archive"), StringComparison.InvariantCultureIgnoreCase);
			this.DoOverwrite = !String.Equals(Boolean.FalseString, folderConfig.GetAttribute("overwrite"), StringComparison.InvariantCultureIgnoreCase);

			this.SourceFolder = GetChildNodeValue(folderConfig, "source");
			this.TargetFolder = GetChildNodeValue(folderConfig, "target");
			// The "archive" attribute sets DoArchive, while the "archive" child element supplies
			// the path.
			this.ArchiveFolder = GetChildNodeValue(folderConfig, "archive");

			// With no filter element, or no enabled="true" on it, every file name is accepted.
			if (GetBooleanAttribute(folderConfig, "./filter", "enabled", false)) {
				string filterExpression = GetChildNodeValue(folderConfig, "filter");
				bool doRegex = GetBooleanAttribute(folderConfig, "./filter", "regex", false);
				bool isCaseSensitive = GetBooleanAttribute(folderConfig, "./filter", "casesensitive", false);
				FilenameFilter = new FilenameFilter(filterExpression, isCaseSensitive, doRegex);
			} else {
				FilenameFilter = FilenameFilter.ACCEPT_ALL_FILTER;
			}

			// A missing or unparsable storage name falls back to LN.
			if (Enum.TryParse(folderConfig.GetAttribute("storage"), out CloudStorageType cloudStorageType)) {
				StorageType = cloudStorageType;
			} else {
				StorageType = CloudStorageType.LN;
			}
		}

		private String GetChildNodeValue(XmlElement element, String childTag)
		{
			XmlNode childNode = element.SelectSingleNode("./" + childTag);

			// A missing child yields an empty string rather than null, which ConfigurationComplete
			// treats as unset.
			return (childNode != null ? childNode.InnerText : String.Empty);
		}

		private bool GetBooleanAttribute(XmlElement startElement, String relativeXpath, String attributeName, bool defaultValue)
		{
			XmlElement element = startElement.SelectSingleNode(relativeXpath) as XmlElement;
			if (element != null) {
				string attributeValue = element.GetAttribute(attributeName);

				// Any value other than true or false, empty included, falls through to
				// defaultValue.
				if (String.Equals(Boolean.TrueString, attributeValue, StringComparison.InvariantCultureIgnoreCase)) return true;
				if (String.Equals(Boolean.FalseString, attributeValue, StringComparison.InvariantCultureIgnoreCase)) return false;
			}
			return defaultValue;
		}
	}

	/// <summary>
	/// Defines the properties of an Upload Folder.
	/// </summary>
	public class UploadFolder : TransferFolder
	{
		public UploadFolder(XmlElement folderConfig) : base(folderConfig)
		{
		}
	}
}
