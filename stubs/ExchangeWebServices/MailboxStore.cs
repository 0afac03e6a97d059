// Stand-in for the Exchange server behind Exchange Web Services: a mailbox store in a folder on this
// machine. One sub-folder per mailbox named by its e-mail address and one named "Public Folders";
// their sub-folders are folders, each .eml file is an item (read and rewritten with MimeKit), the item
// class comes from the item's X-Item-Class header (IPM.Note when absent), its last-modified time from
// the file. A folder's extended properties are kept in "<folder>.properties" beside the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MimeKit;
using MimeKit.Text;

namespace ExchangeWebServices
{
    internal class StoreException : Exception
    {
        public ResponseCodeType Code;

        public StoreException(ResponseCodeType code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    internal class MailboxStore
    {
        internal const string PublicFoldersName = "Public Folders";
        internal const string ItemClassHeader = "X-Item-Class";
        const string ItemExtension = ".eml";
        const string PropertiesExtension = ".properties";

        string root;
        string mailbox;

        internal MailboxStore(string root, string mailbox)
        {
            this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            this.mailbox = mailbox;
        }

        #region Folders

        /// <summary>
        /// Lists only the folder's direct sub-folders, unlike Exchange FindFolder, which can also
        /// search the whole subtree with a deep traversal.
        /// </summary>
        internal FindFolderParentType FindFolder(BaseFolderIdType parentId, BasePagingType paging, FolderResponseShapeType shape)
        {
            string parent = FolderPath(parentId);
            string[] dirs = Directory.GetDirectories(parent).OrderBy(d => d, StringComparer.Ordinal).ToArray();

            FindFolderParentType result = new FindFolderParentType();
            bool last;
            result.Folders = Page(dirs, paging, out last).Select(d => (BaseFolderType)ToFolder(d, shape)).ToArray();
            result.IncludesLastItemInRange = last;
            return result;
        }

        /// <summary>
        /// Only SetFolderField changes of extended properties are handled here; other changes, such
        /// as a new DisplayName or a deleted field, fail in the casts, while Exchange accepts them.
        /// </summary>
        internal void UpdateFolder(FolderChangeType change)
        {
            string folder = FolderPath(change.Item);
            Dictionary<string, string> properties = ReadProperties(folder);

            foreach (SetFolderFieldType update in change.Updates.Cast<SetFolderFieldType>())
            {
                PathToExtendedFieldType path = (PathToExtendedFieldType)update.Item;
                ExtendedPropertyType property = update.Item1.ExtendedProperty.First(p => PropertyKey(p.ExtendedFieldURI) == PropertyKey(path));
                properties[PropertyKey(path)] = (string)property.Item;
            }

            File.WriteAllLines(folder + PropertiesExtension, properties.Select(p => p.Key + "=" + p.Value));
        }

        FolderType ToFolder(string dir, FolderResponseShapeType shape)
        {
            FolderType folder = new FolderType();
            folder.FolderId = new FolderIdType();
            folder.FolderId.Id = ToId(dir);
            folder.DisplayName = Path.GetFileName(dir);

            if (shape != null && shape.AdditionalProperties != null)
            {
                Dictionary<string, string> properties = ReadProperties(dir);
                folder.ExtendedProperty = shape.AdditionalProperties.OfType<PathToExtendedFieldType>()
                    .Where(p => properties.ContainsKey(PropertyKey(p)))
                    .Select(p => new ExtendedPropertyType { ExtendedFieldURI = p, Item = properties[PropertyKey(p)] })
                    .ToArray();
            }
            return folder;
        }

        static string PropertyKey(PathToExtendedFieldType path)
        {
            return path.PropertySetId + ":" + path.PropertyName;
        }

        static Dictionary<string, string> ReadProperties(string folder)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            if (File.Exists(folder + PropertiesExtension))
            {
                foreach (string line in File.ReadAllLines(folder + PropertiesExtension))
                {
                    int n = line.IndexOf('=');
                    if (n > 0)
                        properties[line.Substring(0, n)] = line.Substring(n + 1);
                }
            }
            return properties;
        }

        string FolderPath(BaseFolderIdType id)
        {
            // Every distinguished id except publicfoldersroot, inbox and drafts included, resolves
            // here to the mailbox's top folder, unlike Exchange, where each distinguished name has
            // its own folder.
            DistinguishedFolderIdType distinguished = id as DistinguishedFolderIdType;
            if (distinguished != null)
            {
                if (distinguished.Id == DistinguishedFolderIdNameType.publicfoldersroot)
                    return ExistingFolder(Path.Combine(root, PublicFoldersName));

                // msgfolderroot of the impersonated mailbox
                string dir = Directory.GetDirectories(root)
                    .FirstOrDefault(d => string.Equals(Path.GetFileName(d), mailbox, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(mailbox) || dir == null)
                    throw new StoreException(ResponseCodeType.ErrorNonExistentMailbox, "No mailbox with address " + mailbox);
                return dir;
            }
            return ExistingFolder(FromId(((FolderIdType)id).Id));
        }

        static string ExistingFolder(string dir)
        {
            if (!Directory.Exists(dir))
                throw new StoreException(ResponseCodeType.ErrorFolderNotFound, "Folder not found: " + dir);
            return dir;
        }

        #endregion

        #region Items

        internal FindItemParentType FindItem(BaseFolderIdType parentId, BasePagingType paging, RestrictionType restriction)
        {
            string parent = FolderPath(parentId);
            ItemType[] items = Directory.GetFiles(parent)
                .Where(f => string.Equals(Path.GetExtension(f), ItemExtension, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => LoadItem(f, false))
                .Where(i => restriction == null || Matches(restriction.Item, i))
                .ToArray();

            FindItemParentType result = new FindItemParentType();
            bool last;
            result.Item = new ArrayOfRealItemsType { Items = Page(items, paging, out last) };
            result.IncludesLastItemInRange = last;
            return result;
        }

        internal ItemType GetItem(BaseItemIdType id)
        {
            return LoadItem(ItemPath(((ItemIdType)id).Id), true);
        }

        /// <summary>
        /// Only the body can be set here and any other field throws NotSupportedException, whereas
        /// Exchange UpdateItem also sets fields such as the subject.
        /// </summary>
        internal void UpdateItem(ItemChangeType change)
        {
            string path = ItemPath(((ItemIdType)change.Item).Id);
            MimeMessage message = MimeMessage.Load(path);

            foreach (SetItemFieldType update in change.Updates.Cast<SetItemFieldType>())
            {
                PathToUnindexedFieldType field = (PathToUnindexedFieldType)update.Item;
                if (field.FieldURI != UnindexedFieldURIType.itemBody)
                    throw new NotSupportedException("Field can not be updated: " + field.FieldURI);
                SetBody(message, update.Item1.Body);
            }

            Save(path, message);
        }

        ItemType LoadItem(string path, bool full)
        {
            DateTime modified = File.GetLastWriteTimeUtc(path);
            // Exchange keeps the time to the second
            modified = new DateTime(modified.Ticks - modified.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

            ItemType item = ToItem(MimeMessage.Load(path), ToId(path) + "#", modified, full);
            item.ItemId = new ItemIdType();
            item.ItemId.Id = ToId(path);
            return item;
        }

        static ItemType ToItem(MimeMessage message, string attachmentIdPrefix, DateTime modified, bool full)
        {
            string itemClass = message.Headers[ItemClassHeader] ?? "IPM.Note";
            SingleRecipientType from = null;
            MailboxAddress sender = message.From.Mailboxes.FirstOrDefault();
            if (sender != null)
                from = new SingleRecipientType { Item = new EmailAddressType { EmailAddress = sender.Address } };
            string messageId = message.MessageId != null ? "<" + message.MessageId + ">" : null;

            ItemType item;
            if (itemClass.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase))
                item = new PostItemType { From = from, InternetMessageId = messageId };
            else if (itemClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                item = new MessageType { From = from, InternetMessageId = messageId };
            else
                item = new ItemType();

            List<MimeEntity> attachments = Attachments(message).Select(a => a.Value).ToList();
            item.ItemClass = itemClass;
            item.Subject = message.Subject;
            item.LastModifiedTime = modified;
            item.HasAttachments = attachments.Count > 0;

            if (full)
            {
                if (message.HtmlBody != null)
                    item.Body = new BodyType { BodyType1 = BodyTypeType.HTML, Value = message.HtmlBody };
                else if (message.TextBody != null)
                    item.Body = new BodyType { BodyType1 = BodyTypeType.Text, Value = message.TextBody };

                item.Attachments = attachments.Select((a, i) => ToAttachment(a, attachmentIdPrefix + i, false)).ToArray();
            }
            return item;
        }

        #endregion

        #region Attachments

        internal AttachmentType GetAttachment(RequestAttachmentIdType id)
        {
            MimeMessage message;
            MimeMessage owner;
            KeyValuePair<Multipart, MimeEntity> attachment = FindAttachment(id.Id, out message, out owner);
            return ToAttachment(attachment.Value, id.Id, true);
        }

        internal void DeleteAttachment(RequestAttachmentIdType id)
        {
            MimeMessage message;
            MimeMessage owner;
            KeyValuePair<Multipart, MimeEntity> attachment = FindAttachment(id.Id, out message, out owner);

            if (attachment.Key != null)
                attachment.Key.Remove(attachment.Value);
            else
                owner.Body = new TextPart(TextFormat.Plain) { Text = "" };

            Save(ItemPath(id.Id.Remove(id.Id.LastIndexOf('#'))), message);
        }

        /// <summary>
        /// Only file attachments can be added here, and an item attachment fails the cast, while
        /// Exchange CreateAttachment accepts both kinds.
        /// </summary>
        internal void CreateAttachment(ItemIdType parentId, AttachmentType attachment)
        {
            string path = ItemPath(parentId.Id);
            MimeMessage message = MimeMessage.Load(path);
            FileAttachmentType file = (FileAttachmentType)attachment;

            MimePart part = new MimePart(file.ContentType ?? "application/octet-stream");
            part.Content = new MimeContent(new MemoryStream(file.Content));
            part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
            part.ContentTransferEncoding = ContentEncoding.Base64;
            part.FileName = file.Name;

            Multipart mixed = message.Body as Multipart;
            if (mixed == null || !mixed.ContentType.IsMimeType("multipart", "mixed"))
            {
                mixed = new Multipart("mixed");
                if (message.Body != null)
                    mixed.Add(message.Body);
                message.Body = mixed;
            }
            mixed.Add(part);

            Save(path, message);
        }

        static AttachmentType ToAttachment(MimeEntity entity, string id, bool full)
        {
            AttachmentType attachment;
            MessagePart nested = entity as MessagePart;
            if (nested != null)
            {
                ItemAttachmentType item = new ItemAttachmentType();
                if (full)
                    item.Item = ToItem(nested.Message, id + "/", nested.Message.Date.UtcDateTime, true);
                item.Name = (entity.ContentDisposition != null ? entity.ContentDisposition.FileName : null) ?? nested.Message.Subject;
                attachment = item;
            }
            else
            {
                MimePart part = (MimePart)entity;
                FileAttachmentType file = new FileAttachmentType();
                if (full)
                {
                    using (MemoryStream content = new MemoryStream())
                    {
                        if (part.Content != null)
                            part.Content.DecodeTo(content);
                        file.Content = content.ToArray();
                    }
                }
                file.Name = part.FileName;
                attachment = file;
            }
            attachment.AttachmentId = new AttachmentIdType();
            attachment.AttachmentId.Id = id;
            attachment.ContentType = entity.ContentType.MimeType;
            return attachment;
        }

        // Attachment ids are "<item id>#<index>", "<item id>#<index>/<index in the attached item>", ...
        KeyValuePair<Multipart, MimeEntity> FindAttachment(string id, out MimeMessage message, out MimeMessage owner)
        {
            int n = id.LastIndexOf('#');
            if (n < 0)
                throw new StoreException(ResponseCodeType.ErrorInvalidIdMalformed, "Malformed attachment id: " + id);

            message = MimeMessage.Load(ItemPath(id.Remove(n)));
            owner = message;
            KeyValuePair<Multipart, MimeEntity> attachment = new KeyValuePair<Multipart, MimeEntity>();
            foreach (string index in id.Substring(n + 1).Split('/'))
            {
                if (attachment.Value != null)
                {
                    if (!(attachment.Value is MessagePart))
                        throw new StoreException(ResponseCodeType.ErrorInvalidAttachmentId, "Not an item attachment: " + id);
                    owner = ((MessagePart)attachment.Value).Message;
                }

                List<KeyValuePair<Multipart, MimeEntity>> attachments = Attachments(owner);
                int i;
                if (!int.TryParse(index, out i) || i < 0 || i >= attachments.Count)
                    throw new StoreException(ResponseCodeType.ErrorInvalidAttachmentId, "No attachment " + id);
                attachment = attachments[i];
            }
            return attachment;
        }

        // The attachments of a message with the multipart holding each one (null for the message body itself)
        static List<KeyValuePair<Multipart, MimeEntity>> Attachments(MimeMessage message)
        {
            List<KeyValuePair<Multipart, MimeEntity>> attachments = new List<KeyValuePair<Multipart, MimeEntity>>();
            if (message.Body != null)
                CollectAttachments(null, message.Body, attachments);
            return attachments;
        }

        static void CollectAttachments(Multipart parent, MimeEntity entity, List<KeyValuePair<Multipart, MimeEntity>> attachments)
        {
            Multipart multipart = entity as Multipart;
            if (multipart != null)
            {
                foreach (MimeEntity child in multipart)
                    CollectAttachments(multipart, child, attachments);
            }
            else if (IsAttachment(entity))
                attachments.Add(new KeyValuePair<Multipart, MimeEntity>(parent, entity));
        }

        static bool IsAttachment(MimeEntity entity)
        {
            return entity is MessagePart || entity.IsAttachment || (entity is MimePart && ((MimePart)entity).FileName != null);
        }

        #endregion

        #region Message helpers

        // Replaces the body (the text or alternative part that leads the message) by the given one
        static void SetBody(MimeMessage message, BodyType body)
        {
            TextPart part = new TextPart(body.BodyType1 == BodyTypeType.HTML ? TextFormat.Html : TextFormat.Plain);
            part.Text = body.Value;

            Multipart mixed = message.Body as Multipart;
            if (mixed == null || mixed is MultipartAlternative)
            {
                message.Body = part;
                return;
            }
            while (mixed.Count > 0 && mixed[0] is Multipart && !(mixed[0] is MultipartAlternative))
                mixed = (Multipart)mixed[0];

            if (mixed.Count > 0 && !IsAttachment(mixed[0]))
                mixed[0] = part;
            else
                mixed.Insert(0, part);
        }

        static void Save(string path, MimeMessage message)
        {
            string temp = path + ".tmp";
            message.WriteTo(temp);
            File.Replace(temp, path, null);
        }

        #endregion

        #region Restrictions and paging

        /// <summary>
        /// Only And, Or, Contains and IsGreaterThan are evaluated here; others, such as Not, Exists
        /// or IsEqualTo, throw NotSupportedException, while Exchange supports them.
        /// </summary>
        static bool Matches(SearchExpressionType expression, ItemType item)
        {
            if (expression is AndType)
                return ((AndType)expression).Items.All(e => Matches(e, item));
            if (expression is OrType)
                return ((OrType)expression).Items.Any(e => Matches(e, item));

            ContainsExpressionType contains = expression as ContainsExpressionType;
            if (contains != null)
            {
                string value = (string)FieldValue(contains.Item, item) ?? "";
                string constant = contains.Constant.Value;
                StringComparison comparison = (contains.ContainmentComparisonSpecified && contains.ContainmentComparison == ContainmentComparisonType.IgnoreCase)
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                // Every mode other than FullString, Prefixed included, is taken as a substring
                // search here, and every comparison other than IgnoreCase is exact ordinal, unlike
                // Exchange.
                switch (contains.ContainmentModeSpecified ? contains.ContainmentMode : ContainmentModeType.Substring)
                {
                    case ContainmentModeType.FullString:
                        return string.Equals(value, constant, comparison);
                    default:
                        return value.IndexOf(constant, comparison) >= 0;
                }
            }

            IsGreaterThanType greater = expression as IsGreaterThanType;
            if (greater != null)
            {
                IComparable value = (IComparable)FieldValue(greater.Item, item);
                object other = greater.FieldURIOrConstant.Item;
                if (other is ConstantValueType)
                {
                    string constant = ((ConstantValueType)other).Value;
                    other = (value is DateTime) ? (object)XmlConvert.ToDateTime(constant, XmlDateTimeSerializationMode.Utc) : constant;
                }
                else
                    other = FieldValue((BasePathToElementType)other, item);
                return value.CompareTo(other) > 0;
            }

            throw new NotSupportedException("Restriction not supported: " + expression.GetType().Name);
        }

        /// <summary>
        /// Restrictions can name only the item class and the last-modified time here; Exchange
        /// allows many more fields.
        /// </summary>
        static object FieldValue(BasePathToElementType path, ItemType item)
        {
            switch (((PathToUnindexedFieldType)path).FieldURI)
            {
                case UnindexedFieldURIType.itemItemClass:
                    return item.ItemClass;
                case UnindexedFieldURIType.itemLastModifiedTime:
                    return item.LastModifiedTime;
                default:
                    throw new NotSupportedException("Field not supported in restrictions: " + ((PathToUnindexedFieldType)path).FieldURI);
            }
        }

        /// <summary>
        /// Only an IndexedPageView offset is used here: a fractional page view starts at the first
        /// entry, base point End still counts from the beginning, and TotalItemsInView and
        /// IndexedPagingOffset stay unset, while Exchange honours the former and fills the latter.
        /// </summary>
        static T[] Page<T>(T[] all, BasePagingType paging, out bool last)
        {
            int offset = 0;
            int count = all.Length;
            if (paging != null)
            {
                IndexedPageViewType indexed = paging as IndexedPageViewType;
                if (indexed != null)
                    offset = Math.Min(indexed.Offset, all.Length);
                count = all.Length - offset;
                if (paging.MaxEntriesReturned > 0)
                    count = Math.Min(count, paging.MaxEntriesReturned);
            }
            last = offset + count >= all.Length;
            return all.Skip(offset).Take(count).ToArray();
        }

        #endregion

        #region Ids

        // Folder and item ids are the paths relative to the store, with '/' between the names
        string ToId(string path)
        {
            // Unlike Exchange, whose ids are opaque strings, these ids spell out the path, so a
            // client that edits one reaches another folder or file directly.
            return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        }

        string FromId(string id)
        {
            return Path.Combine(root, id.Replace('/', Path.DirectorySeparatorChar));
        }

        string ItemPath(string id)
        {
            string path = FromId(id);
            if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ItemExtension, StringComparison.OrdinalIgnoreCase))
                throw new StoreException(ResponseCodeType.ErrorItemNotFound, "Item not found: " + id);
            return path;
        }

        #endregion
    }
}
