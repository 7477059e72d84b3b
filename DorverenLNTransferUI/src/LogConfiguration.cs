/*
 * Loads the log4net configuration file from a config subfolder next to this assembly and exposes
 * its log file path, root level, maximum file size and backup count as properties. Read fills the
 * fields from the loaded XmlDocument and uses defaults for anything missing. Each property setter
 * updates both its field and the matching attribute in that same document, so changes reach disk
 * only when Save is called.
 */
namespace Dorveren.LN.Transfer.UI {
  using System;
  using System.IO;
  using System.Xml;
  using System.Reflection;
  using System.Text;
  using System.Diagnostics;

  public class LogConfiguration {

    private static readonly string PROGRAM_DATA_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Log file names read from or written to the config are combined onto this folder.
    /// </summary>
    private static readonly string OUR_DATA_FOLDER = Path.Combine(PROGRAM_DATA_FOLDER, "Dorveren\\LN Transfer");

    private static readonly string DEFAULT_LOG_FILE = Path.Combine(OUR_DATA_FOLDER, "LNTransferService.log");

    /// <summary>
    /// Document with log configuration information
    /// </summary>
    private XmlDocument configDoc;

    private string programFolder;

    private string configFile;

    private string logFile;

    private string level;

    private string maxFileSize;

    private int maxBackups;

    /// <summary>
    /// XPath to the appender element
    /// </summary>
    private const string APP_XPATH = "//appender[@name='RollingFile']";

    /// <summary>
    /// XPath to the file element
    /// </summary>
    private const string FILE_XPATH = APP_XPATH + "/file";

    /// <summary>
    /// XPath to the level element
    /// </summary>
    private const string LEVEL_XPATH = "//root/level";

    /// <summary>
    /// XPath to the maximumFileSize element
    /// </summary>
    private const string MAXSIZE_XPATH = APP_XPATH + "/maximumFileSize";

    /// <summary>
    /// XPath to the maxSizeRollBackups element
    /// </summary>
    private const string MAXBACKUPS_XPATH = APP_XPATH + "/maxSizeRollBackups";

    /// <summary>
    /// XML 'value' attribute name
    /// </summary>
    private const string VALUE_ATTR = "value";

    public LogConfiguration() {
      // The full location of the executable including the name
      string fullExe = Assembly.GetExecutingAssembly().EscapedCodeBase;

      // The folder containing the current executable
      programFolder = Path.GetDirectoryName(new Uri(fullExe).LocalPath);

      // The full location of log4net.config
      configFile = Path.Combine(programFolder, @"config\log4net.config");

      configDoc = new XmlDocument();

      Read();
    }

    public void Read() {
      try {
        // A missing or malformed file is only traced, not rethrown. The reads below then fall back
        // to defaults wherever the document lacks the elements.
        configDoc.Load(configFile);
      } catch (Exception e) {
        Trace.TraceError("Error reading file {0}\n\t{1}", configFile, e.Message);
      }

      string file = ReadAttribute(FILE_XPATH, VALUE_ATTR, DEFAULT_LOG_FILE);
      // Path.Combine returns the second argument unchanged when it is rooted, so an absolute path,
      // including the default, is kept as is. A bare name such as app.log becomes
      // OUR_DATA_FOLDER\app.log.
      logFile = Path.Combine(OUR_DATA_FOLDER, file);

      level = ReadAttribute(LEVEL_XPATH, VALUE_ATTR, "INFO");

      maxFileSize = ReadAttribute(MAXSIZE_XPATH, VALUE_ATTR, "1MB");

      string backups = ReadAttribute(MAXBACKUPS_XPATH, VALUE_ATTR, "10");
      // A non-numeric or out-of-range value makes Parse throw, and the count falls back to 10
      // instead of the read failing.
      try {
        maxBackups = Int32.Parse(backups);
      } catch {
        maxBackups = 10;
      }
    }

    /// <summary>
    /// Returns the default both when the XPath finds no element and when the element's attribute is
    /// absent or empty; GetAttribute yields an empty string for a missing attribute.
    /// </summary>
    private string ReadAttribute(string parentElement, string attributeName, string defaultValue) {
      string value = defaultValue;

      XmlElement parent = configDoc.SelectSingleNode(parentElement) as XmlElement;
      if (parent != null) {
        value = parent.GetAttribute(attributeName);
        if (string.IsNullOrEmpty(value)) {
          value = defaultValue;
        }
      }
      return value;
    }

    /// <summary>
    /// Creates the attribute when the element exists without it. When the element itself is
    /// missing, nothing is written and only a trace error is logged, so the property field and the
    /// document then differ.
    /// </summary>
    private void WriteAttribute(string parentElement, string attributeName, string attributeValue) {
      XmlElement parent = configDoc.SelectSingleNode(parentElement) as XmlElement;
      if (parent != null) {
        XmlAttribute attribute = parent.GetAttributeNode(attributeName);
        if (attribute == null) {
          attribute = configDoc.CreateAttribute(attributeName);
          parent.SetAttributeNode(attribute);
        }
        attribute.Value = attributeValue;
      } else {
        Trace.TraceError("Error: log4net.config does not contain an element {0}", parentElement);
      }
    }

    public string LogFile {
      get { return logFile; }
      set {
        // The combined path is what gets stored and written, so setting "x.log" puts the full path
        // under OUR_DATA_FOLDER into the config.
        logFile = Path.Combine(OUR_DATA_FOLDER, value);
        WriteAttribute(FILE_XPATH, VALUE_ATTR, logFile);
      }
    }

    public string Level {
      get { return level; }
      set {
        level = value;
        WriteAttribute(LEVEL_XPATH, VALUE_ATTR, level);
      }
    }

    public string MaxFileSize {
      get { return maxFileSize; }
      set {
        maxFileSize = value;
        WriteAttribute(MAXSIZE_XPATH, VALUE_ATTR, maxFileSize);
      }
    }

    public int MaxBackups {
      get { return maxBackups; }
      set {
        maxBackups = value;
        WriteAttribute(MAXBACKUPS_XPATH, VALUE_ATTR, maxBackups.ToString());
      }
    }

    public void Save() {
      XmlWriter writer = null;
      try {
        // Overwrites the config file in place as UTF-8; a failure is traced and not rethrown.
        writer = new XmlTextWriter(configFile, Encoding.UTF8);
        configDoc.WriteTo(writer);
      } catch (Exception e) {
        Trace.TraceError("Failed to save log configuration: {0}", e.Message);
      } finally {
        if (writer != null) writer.Close();
      }
    }
  }
}
