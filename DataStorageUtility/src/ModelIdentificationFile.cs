/*
 * Reads and writes a model's identification file, which is either empty (treated as a 2011-format
 * model) or an XML document with a CentralModel root. Every getter and setter first calls
 * isFor2011Model, which throws when the file is missing. For an empty file, getters return fixed
 * 2011 values and setters refuse the change. Setters load the whole document, replace one child
 * element, then truncate and save through the same stream. create and upgradeIfBeFor2011Model
 * write only a fresh PermissionsIdentity, so the version getters fail until their setters have
 * run.
 */
using System;
using System.IO;
using System.Xml;

using DataStorage.Data;
using DataStorage.Permissions;
using DataStorageUtility.Exceptions;

namespace DataStorageUtility
{
  /// <summary>
  /// This file contains meta data of model.
  /// The meta data is about data format, permissions and etc
  /// </summary>
  public class ModelIdentificationFile
  {
    public string ModelIdentificationFilePath { get { return mIdentificationFilePath; } }

    /// <summary>
    /// These properties reopen and parse the file on every access, and nothing is cached.
    /// </summary>
    public DataFormatVersion DataFormatVersion { get { return getDataFormatVersion(); } }

    public PermissionsFormatVersion PermissionsFormatVersion { get { return getPermissionsFormatVersion(); } }

    public PermissionsIdentity PermissionsIdentity { get { return getPermissionsIdentity(); } }

    private string mIdentificationFilePath = string.Empty;

    /// <summary>
    /// This is meta data of model.
    /// </summary>
    /// <param name="strIdentificationFilePath">Path of the identification file</param>
    public ModelIdentificationFile(string strIdentificationFilePath)
    {
      mIdentificationFilePath = strIdentificationFilePath;
    }


    public bool isFor2011Model()
    {
      if (!File.Exists(mIdentificationFilePath))
        throw new DataStorageModelCorruptedException("Didn't find the identification: " + mIdentificationFilePath);

      FileInfo fileInfo = new FileInfo(mIdentificationFilePath);

      // A zero-length file is the marker for the 2011 format; any content at all makes it the XML
      // form.
      return (0 == fileInfo.Length);
    }

    public void upgradeIfBeFor2011Model()
    {
      // Only an empty file is converted, into XML holding a new PermissionsIdentity; a file that
      // already has content is left untouched.
      if (isFor2011Model())
      {
        using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, false))
        {
          XmlDocument xmlDocument = new XmlDocument();

          XmlElement rootNode = createRootElement(xmlDocument);

          // PermissionsIdentity
          PermissionsIdentity permissionsIdentity = PermissionsIdentity.NewPermissionsIdentity;
          createChildElement(rootNode, sPermissionsIdentity, permissionsIdentity.IdentityGUID.GUID.ToString());

          // Rewinding and truncating before Save make the new document replace the old bytes
          // rather than follow them.
          fileStream.Seek(0, SeekOrigin.Begin);
          fileStream.SetLength(0);
          rootNode.OwnerDocument.Save(fileStream);
        }
      }
    }
    
    public DataFormatVersion getDataFormatVersion()
    {
      // in-correct model
      if (isFor2011Model())
      {
        return DataFormatVersion.DataFormatVersionFor2011;
      }

      // valid model
      using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, true))
      {
        XmlDocument xmlDocument = getXmlDocument(fileStream);        
        // If the element is absent, element is null, and the resulting exception inside the try is
        // wrapped as DataStorageModelCorruptedException.
        XmlElement element = xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sDataFormatVersion) as XmlElement;
        try 
        {
          // Enum.Parse is case-sensitive here and expects text such as the name
          // setDataFormatVersion writes with ToString.
          return (DataFormatVersion)Enum.Parse(typeof(DataFormatVersion), element.InnerText);
        }
        catch (Exception ex)
        {
          throw new DataStorageModelCorruptedException("Failed to get DataFormatVersion.", ex);
        }
      }
    }

    public PermissionsFormatVersion getPermissionsFormatVersion()
    {
      // in-correct model
      if (isFor2011Model())
      {
        return PermissionsFormatVersion.PermissionsFormatVersionFor2011;
      }

      // valid model
      using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, true))
      {
        XmlDocument xmlDocument = getXmlDocument(fileStream);
        XmlElement element = xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sPermissionsFormatVersion) as XmlElement;

        try
        {
          return (PermissionsFormatVersion)Enum.Parse(typeof(PermissionsFormatVersion), element.InnerText);
        }
        catch (Exception ex)
        {
          throw new DataStorageModelCorruptedException("Failed to get PermissionsFormatVersion.", ex);
        }
      }
    }

    public PermissionsIdentity getPermissionsIdentity()
    {
      // in-correct model
      if (isFor2011Model())
      {
        return PermissionsIdentity.PermissionsIdentityFor2011;
      }

      // valid model
      using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, true))
      {
        XmlDocument xmlDocument = getXmlDocument(fileStream);
        XmlElement element = xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sPermissionsIdentity) as XmlElement;

        try
        {
          // Text that is not a parseable Guid, or a missing element, is wrapped as
          // DataStorageModelCorruptedException.
          Guid identity = new Guid(element.InnerText);
          return new PermissionsIdentity(new GUIDValue(identity));
        }
        catch (Exception ex)
        {
          throw new DataStorageModelCorruptedException("Failed to get PermissionsFormatVersion.", ex);
        }
      }
    }

    public bool setDataFormatVersion(DataFormatVersion dataFormatVersion)
    {
      // in-correct model
      if (isFor2011Model())
      {
        // Returns false without touching an empty file, and also when the root element is missing;
        // it returns true only after saving.
        return false;
      }

      // valid model
      using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, false))
      {
        XmlDocument xmlDocument = getXmlDocument(fileStream);
        XmlElement root = getRootElement(xmlDocument);
        if (null == root)
          return false;

        // Every existing DataFormatVersion child of the root is removed, and the new element is
        // appended at the end of the root.
        if (0 < root.SelectNodes(sDataFormatVersion).Count)
        {
          foreach (XmlNode formatVersion in root.SelectNodes(sDataFormatVersion))
          {
            root.RemoveChild(formatVersion);
          }
        }
        createChildElement(root, sDataFormatVersion, dataFormatVersion.ToString());

        // Truncation is needed because the stream is positioned at the end after loading, and a
        // shorter document would otherwise leave stale bytes.
        fileStream.Seek(0, SeekOrigin.Begin);
        fileStream.SetLength(0);
        root.OwnerDocument.Save(fileStream);
      }

      return true;
    }

    public bool setPermissionsFormatVersion(PermissionsFormatVersion permissionsFormatVersion)
    {
      // in-correct model
      if (isFor2011Model())
      {
        return false;
      }

      // valid model
      using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, false))
      {
        XmlDocument xmlDocument = getXmlDocument(fileStream);
        XmlElement root = getRootElement(xmlDocument);
        if (null == root)
          return false;

        if (0 < root.SelectNodes(sPermissionsFormatVersion).Count)
        {
          foreach (XmlNode formatVersion in root.SelectNodes(sPermissionsFormatVersion))
          {
            root.RemoveChild(formatVersion);
          }
        }
        createChildElement(root, sPermissionsFormatVersion, permissionsFormatVersion.ToString());

        fileStream.Seek(0, SeekOrigin.Begin);
        fileStream.SetLength(0);
        root.OwnerDocument.Save(fileStream);
      }

      return true;
    }

    public PermissionsIdentity setNewPermissionsIdentity()
    {
      // in-correct model
      if (isFor2011Model())
      {
        return PermissionsIdentity.PermissionsIdentityFor2011;
      }

      // valid model
      PermissionsIdentity permissionsIdentity = PermissionsIdentity.NewPermissionsIdentity;

      using (FileStream fileStream = DataStorageUtils.openFileWithRetry(mIdentificationFilePath, false))
      {
        XmlDocument xmlDocument = getXmlDocument(fileStream);
        XmlElement root = getRootElement(xmlDocument);
        if (null == root)
          return null;

        if (0 < root.SelectNodes(sPermissionsIdentity).Count)
        {
          foreach (XmlNode formatVersion in root.SelectNodes(sPermissionsIdentity))
          {
            root.RemoveChild(formatVersion);
          }
        }
        createChildElement(root, sPermissionsIdentity, permissionsIdentity.IdentityGUID.GUID.ToString());

        fileStream.Seek(0, SeekOrigin.Begin);
        fileStream.SetLength(0);
        root.OwnerDocument.Save(fileStream);
      }

      return permissionsIdentity;
    }

    public void create(bool bFor2011Model)
    {
      // Creates the parent directory when needed. File.Create then replaces any existing file, so
      // earlier versions and identity are discarded.
      string directory = Path.GetDirectoryName(mIdentificationFilePath);

      if (!Directory.Exists(directory))
      {
        Directory.CreateDirectory(directory);
      }

      if (bFor2011Model)
      {
          using (FileStream fileStream = File.Create(mIdentificationFilePath))
          {
              fileStream.SetLength(0);
          }
      }
      else
      {
          using (FileStream fileStream = File.Create(mIdentificationFilePath))
          {
              XmlDocument xmlDocument = new XmlDocument();

              XmlElement rootNode = createRootElement(xmlDocument);

              // PermissionsIdentity
              PermissionsIdentity permissionsIdentity = PermissionsIdentity.NewPermissionsIdentity;
              createChildElement(rootNode, sPermissionsIdentity, permissionsIdentity.IdentityGUID.GUID.ToString());

              fileStream.Seek(0, SeekOrigin.Begin);
              fileStream.SetLength(0);
              rootNode.OwnerDocument.Save(fileStream);
          }
      }

    }

    public static DataFormatVersion DataFormatVersionFromModelStoragePath(string strModelStoragePath)
    {
      // Both static helpers resolve the file path from the model storage path through
      // DataStorageUtils and do a single read.
      ModelIdentificationFile modelIdentificationFile = new ModelIdentificationFile(DataStorageUtils.getModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath));
      return modelIdentificationFile.getDataFormatVersion();
    }

    public static PermissionsFormatVersion PermissionsFormatVersionFromModelStoragePath(string strModelStoragePath)
    {
      ModelIdentificationFile modelIdentificationFile = new ModelIdentificationFile(DataStorageUtils.getModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath));
      return modelIdentificationFile.getPermissionsFormatVersion();
    }

    private XmlDocument getXmlDocument(FileStream fileStream)
    {
      // A null stream yields null, which getRootElement passes on as null; a parse failure is
      // wrapped with the file path.
      if (null == fileStream)
        return null;

      XmlDocument xmlDocument = new XmlDocument();
      try
      {
        xmlDocument.Load(fileStream);
      }
      catch (Exception ex)
      {
        throw new DataStorageModelCorruptedException("Can't load the identification: " + mIdentificationFilePath, ex);
      }

      return xmlDocument;
    }

    private XmlElement getRootElement(XmlDocument xmlDocument)
    {
      if (null == xmlDocument)
        return null;

      // The absolute path matches only a CentralModel element that is the document root.
      return xmlDocument.SelectSingleNode(sSlash + sRootElementName) as XmlElement;
    }

    private XmlElement createRootElement(XmlDocument xmlDocument)
    {
      // The declaration has version "1.0" and no encoding or standalone value, and it is inserted
      // before the root so it is written first.
      XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration(sIdentificationFileVersion, null, null);

      XmlElement root = xmlDocument.CreateElement(sRootElementName);
      xmlDocument.AppendChild(root);
      xmlDocument.InsertBefore(xmldecl, root);

      return root;
    }

    private XmlElement createChildElement(XmlElement parentElement, string childElementName, string subInnerText)
    {
      XmlElement child = parentElement.OwnerDocument.CreateElement(childElementName);

      // Null or empty text leaves the element empty instead of setting InnerText.
      if (!String.IsNullOrEmpty(subInnerText))
      {
        child.InnerText = subInnerText;
      }

      parentElement.AppendChild(child);

      return child;
    }

    /// <summary>
    /// Reads and writes share these names, so changing any of them leaves existing files unreadable
    /// through this class.
    /// </summary>
    private static readonly string sIdentificationFileVersion = "1.0";
    private static readonly string sRootElementName = "CentralModel";
    private static readonly string sDataFormatVersion = "DataFormatVersion";
    private static readonly string sPermissionsFormatVersion = "PermissionsFormatVersion";
    private static readonly string sPermissionsIdentity = "PermissionsIdentity";
    private static readonly string sSlash = "/";
  }
}
