using System;
using System.Globalization;
using System.IO;
using System.Xml;

using ExchangeWebServices;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// This class contains support routines to work with Exchange Web Services
    /// </summary>
    static class EwsSupport
    {
        /// <summary>
        /// Registry key and value of the EWS URL; the Exchange server of this machine when not set
        /// </summary>
        const string sEwsKey = @"SOFTWARE\PrilaNix\JalviBex\Anti-Virus for Microsoft Exchange";
        const string sEwsUrlValue = "EwsUrl";
        const string sDefaultEwsUrl = "https://localhost/EWS/Exchange.asmx";

        /// <summary>
        /// Named property that keeps the time of the newest scanned item on a folder
        /// </summary>
        const string sTimestampPropertySetId = "5a4c2e71-0f3b-4d2a-9c61-7e3f8b1d2a90";
        const string sTimestampPropertyName = "SelsavioFolderTimestamp";

        /// <summary>
        /// Creates EWS binding acting on behalf of the mailbox owner
        /// </summary>
        /// <param name="email">Primary SMTP address of the mailbox</param>
        /// <returns>EWS service binding</returns>
        public static ExchangeServiceBinding GetESB(string email)
        {
            ExchangeServiceBinding esb = new ExchangeServiceBinding();
            esb.Url = JalviBex.Management.RegistrySupport.RegGetStringValue(sEwsKey, sEwsUrlValue, sDefaultEwsUrl);

            esb.ExchangeImpersonation = new ExchangeImpersonationType();
            esb.ExchangeImpersonation.ConnectingSID = new ConnectingSIDType();
            esb.ExchangeImpersonation.ConnectingSID.PrimarySmtpAddress = email;

            FSTrace.Trace(FSTrace.SEVR_INFO, "GetESB('{0}') : {1}", email, esb.Url);
            return esb;
        }

        /// <summary>
        /// Returns one page of the subfolders of a folder
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="folderId">Parent folder identifier</param>
        /// <param name="maxEntries">Page size</param>
        /// <param name="offset">Number of folders to skip</param>
        /// <param name="includesLastItemInRange">true if the page holds the last folder</param>
        /// <returns>Folders; null if the request failed</returns>
        public static BaseFolderType[] FindFolders(ExchangeServiceBinding service, BaseFolderIdType folderId,
            int maxEntries, int offset, out bool includesLastItemInRange)
        {
            includesLastItemInRange = true;

            FindFolderType request = new FindFolderType();
            request.FolderShape = new FolderResponseShapeType();
            request.FolderShape.BaseShape = DefaultShapeNamesType.AllProperties;
            request.FolderShape.AdditionalProperties = new BasePathToElementType[] { GetTimestampPath() };
            request.Item = GetPageView(maxEntries, offset);
            request.ParentFolderIds = new BaseFolderIdType[] { folderId };

            FindFolderResponseMessageType response = (FindFolderResponseMessageType)service.FindFolder(request).ResponseMessages.Items[0];
            if (response.ResponseClass != ResponseClassType.Success)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "FindFolder() Failed {0} : {1}", response.ResponseCode, response.MessageText);
                return null;
            }

            includesLastItemInRange = response.RootFolder.IncludesLastItemInRange;
            return response.RootFolder.Folders;
        }

        /// <summary>
        /// Returns one page of the items of a folder that match the restriction
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="folderId">Folder identifier</param>
        /// <param name="restriction">Search criteria</param>
        /// <param name="maxEntries">Page size</param>
        /// <param name="offset">Number of items to skip</param>
        /// <param name="includesLastItemInRange">true if the page holds the last item</param>
        /// <returns>Items; null if the request failed</returns>
        public static ItemType[] FindItems(ExchangeServiceBinding service, BaseFolderIdType folderId, RestrictionType restriction,
            int maxEntries, int offset, out bool includesLastItemInRange)
        {
            includesLastItemInRange = true;

            FindItemType request = new FindItemType();
            request.ItemShape = new ItemResponseShapeType();
            request.ItemShape.BaseShape = DefaultShapeNamesType.AllProperties;
            request.Item = GetPageView(maxEntries, offset);
            request.Restriction = restriction;
            request.ParentFolderIds = new BaseFolderIdType[] { folderId };

            FindItemResponseMessageType response = (FindItemResponseMessageType)service.FindItem(request).ResponseMessages.Items[0];
            if (response.ResponseClass != ResponseClassType.Success)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "FindItem() Failed {0} : {1}", response.ResponseCode, response.MessageText);
                return null;
            }

            includesLastItemInRange = response.RootFolder.IncludesLastItemInRange;
            return ((ArrayOfRealItemsType)response.RootFolder.Item).Items;
        }

        /// <summary>
        /// Gets the time of the newest item scanned in the folder
        /// </summary>
        /// <param name="f">Folder returned by FindFolders</param>
        /// <param name="timestamp">Folder timestamp (UTC)</param>
        /// <returns>true if the folder has a timestamp</returns>
        public static bool GetFolderTimestamp(BaseFolderType f, out DateTime timestamp)
        {
            timestamp = new DateTime(0);

            if (f.ExtendedProperty == null)
                return false;

            foreach (ExtendedPropertyType property in f.ExtendedProperty)
            {
                if (property.ExtendedFieldURI.PropertySetId == sTimestampPropertySetId &&
                    property.ExtendedFieldURI.PropertyName == sTimestampPropertyName)
                {
                    timestamp = XmlConvert.ToDateTime((string)property.Item, XmlDateTimeSerializationMode.Utc);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores the time of the newest scanned item on the folder, if it is newer than the stored one
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="f">Folder returned by FindFolders</param>
        /// <param name="timestamp">Folder timestamp (UTC)</param>
        public static void SetFolderTimestamp(ExchangeServiceBinding service, BaseFolderType f, DateTime timestamp)
        {
            DateTime oldTimestamp;
            if (GetFolderTimestamp(f, out oldTimestamp) && oldTimestamp >= timestamp)
                return;

            ExtendedPropertyType property = new ExtendedPropertyType();
            property.ExtendedFieldURI = GetTimestampPath();
            property.Item = DateTimeToXSDateTime(timestamp);

            FolderType folder = new FolderType();
            folder.ExtendedProperty = new ExtendedPropertyType[] { property };

            SetFolderFieldType update = new SetFolderFieldType();
            update.Item = GetTimestampPath();
            update.Item1 = folder;

            FolderChangeType change = new FolderChangeType();
            change.Item = f.FolderId;
            change.Updates = new FolderChangeDescriptionType[] { update };

            UpdateFolderType request = new UpdateFolderType();
            request.FolderChanges = new FolderChangeType[] { change };

            CheckResponse("UpdateFolder", service.UpdateFolder(request));
        }

        /// <summary>
        /// Converts UTC time to xs:dateTime string
        /// </summary>
        /// <param name="dt">UTC time</param>
        /// <returns>xs:dateTime string</returns>
        public static string DateTimeToXSDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads all properties of the item, its body and attachment list
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="item">Item returned by FindItems</param>
        /// <returns>Loaded item</returns>
        public static ItemType LoadItem(ExchangeServiceBinding service, ItemType item)
        {
            GetItemType request = new GetItemType();
            request.ItemShape = new ItemResponseShapeType();
            request.ItemShape.BaseShape = DefaultShapeNamesType.AllProperties;
            request.ItemIds = new BaseItemIdType[] { item.ItemId };

            ItemInfoResponseMessageType response = (ItemInfoResponseMessageType)CheckResponse("GetItem", service.GetItem(request));
            return response.Items.Items[0];
        }

        /// <summary>
        /// Loads the attached item
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="at">Item attachment</param>
        /// <returns>Item attachment with the attached item loaded</returns>
        public static ItemAttachmentType LoadItemAttachment(ExchangeServiceBinding service, ItemAttachmentType at)
        {
            return (ItemAttachmentType)GetAttachment(service, at);
        }

        /// <summary>
        /// Loads the attached file and writes its content to the stream
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="fat">File attachment</param>
        /// <param name="stream">Stream to write the content to</param>
        /// <returns>Loaded file attachment</returns>
        public static FileAttachmentType LoadFileAttachment(ExchangeServiceBinding service, FileAttachmentType fat, Stream stream)
        {
            FileAttachmentType loaded = (FileAttachmentType)GetAttachment(service, fat);

            stream.Write(loaded.Content, 0, loaded.Content.Length);
            stream.Flush();
            return loaded;
        }

        /// <summary>
        /// Removes the attachment from its item
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="at">Attachment</param>
        public static void RemoveAttachment(ExchangeServiceBinding service, AttachmentType at)
        {
            RequestAttachmentIdType id = new RequestAttachmentIdType();
            id.Id = at.AttachmentId.Id;

            DeleteAttachmentType request = new DeleteAttachmentType();
            request.AttachmentIds = new RequestAttachmentIdType[] { id };

            CheckResponse("DeleteAttachment", service.DeleteAttachment(request));
        }

        /// <summary>
        /// Attaches a file to the item
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="it">Item</param>
        /// <param name="name">File name</param>
        /// <param name="contentType">Content type</param>
        /// <param name="stream">File content</param>
        public static void AddFileAttachment(ExchangeServiceBinding service, ItemType it, string name, string contentType, Stream stream)
        {
            FileAttachmentType fat = new FileAttachmentType();
            fat.Name = name;
            fat.ContentType = contentType;

            using (MemoryStream ms = new MemoryStream())
            {
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(ms);
                fat.Content = ms.ToArray();
            }

            CreateAttachmentType request = new CreateAttachmentType();
            request.ParentItemId = it.ItemId;
            request.Attachments = new AttachmentType[] { fat };

            CheckResponse("CreateAttachment", service.CreateAttachment(request));
        }

        /// <summary>
        /// Replaces the item body by it.Body
        /// </summary>
        /// <param name="service">EWS service class instance</param>
        /// <param name="it">Item with the new body</param>
        public static void RemoveItemBody(ExchangeServiceBinding service, ItemType it)
        {
            PathToUnindexedFieldType bodyPath = new PathToUnindexedFieldType();
            bodyPath.FieldURI = UnindexedFieldURIType.itemBody;

            ItemType item = new ItemType();
            item.Body = it.Body;

            SetItemFieldType update = new SetItemFieldType();
            update.Item = bodyPath;
            update.Item1 = item;

            ItemChangeType change = new ItemChangeType();
            change.Item = it.ItemId;
            change.Updates = new ItemChangeDescriptionType[] { update };

            UpdateItemType request = new UpdateItemType();
            request.ItemChanges = new ItemChangeType[] { change };

            CheckResponse("UpdateItem", service.UpdateItem(request));
        }

        /// <summary>
        /// Returns the type name without namespace
        /// </summary>
        /// <param name="t">Type</param>
        /// <returns>Last element of the full type name</returns>
        public static string GetTypeLastNamespaceElement(Type t)
        {
            return t.Name;
        }

        #region internals

        static AttachmentType GetAttachment(ExchangeServiceBinding service, AttachmentType at)
        {
            RequestAttachmentIdType id = new RequestAttachmentIdType();
            id.Id = at.AttachmentId.Id;

            GetAttachmentType request = new GetAttachmentType();
            request.AttachmentIds = new RequestAttachmentIdType[] { id };

            AttachmentInfoResponseMessageType response = (AttachmentInfoResponseMessageType)CheckResponse("GetAttachment", service.GetAttachment(request));
            return response.Attachments[0];
        }

        static PathToExtendedFieldType GetTimestampPath()
        {
            PathToExtendedFieldType path = new PathToExtendedFieldType();
            path.PropertySetId = sTimestampPropertySetId;
            path.PropertyName = sTimestampPropertyName;
            return path;
        }

        static IndexedPageViewType GetPageView(int maxEntries, int offset)
        {
            IndexedPageViewType view = new IndexedPageViewType();
            view.MaxEntriesReturned = maxEntries;
            view.Offset = offset;
            return view;
        }

        static ResponseMessageType CheckResponse(string operation, BaseResponseMessageType response)
        {
            ResponseMessageType message = response.ResponseMessages.Items[0];
            if (message.ResponseClass != ResponseClassType.Success)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "{0}() Failed {1} : {2}", operation, message.ResponseCode, message.MessageText);
                throw new Exception(operation + " failed: " + message.ResponseCode + " " + message.MessageText);
            }
            return message;
        }

        #endregion
    }
}
