// Stand-in for the EWS proxy types that wsdl.exe generates from Exchange's Services.wsdl
// (namespace ExchangeWebServices): only the types and members the on-demand scanner (003) uses.
using System;

namespace ExchangeWebServices
{
    // Folder ids and folders

    public abstract class BaseFolderIdType
    {
    }

    public class FolderIdType : BaseFolderIdType
    {
        public string Id;
    }

    /// <summary>
    /// This stub lists only two folder names; the generated EWS enum defines many more (inbox, root
    /// and others), so their numeric values differ from this stub's.
    /// </summary>
    public enum DistinguishedFolderIdNameType
    {
        msgfolderroot,
        publicfoldersroot,
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id;
    }

    public abstract class BaseFolderType
    {
        public FolderIdType FolderId;
        public string DisplayName;
        public ExtendedPropertyType[] ExtendedProperty;
    }

    public class FolderType : BaseFolderType
    {
    }

    // Property paths

    public abstract class BasePathToElementType
    {
    }

    /// <summary>
    /// This stub has three field URIs; the generated EWS enum has many more, so the numeric values
    /// of these three differ from the real ones.
    /// </summary>
    public enum UnindexedFieldURIType
    {
        itemItemClass,
        itemLastModifiedTime,
        itemBody,
    }

    public class PathToUnindexedFieldType : BasePathToElementType
    {
        public UnindexedFieldURIType FieldURI;
    }

    public class PathToExtendedFieldType : BasePathToElementType
    {
        public string PropertySetId;
        public string PropertyName;
    }

    public class ExtendedPropertyType
    {
        public PathToExtendedFieldType ExtendedFieldURI;
        public object Item;
    }

    // Restrictions

    public class RestrictionType
    {
        public SearchExpressionType Item;
    }

    public abstract class SearchExpressionType
    {
    }

    public class ConstantValueType
    {
        public string Value;
    }

    public enum ContainmentModeType
    {
        FullString,
        Substring,
    }

    public enum ContainmentComparisonType
    {
        Exact,
        IgnoreCase,
    }

    public class ContainsExpressionType : SearchExpressionType
    {
        public BasePathToElementType Item;
        public ConstantValueType Constant;
        public ContainmentModeType ContainmentMode;
        public bool ContainmentModeSpecified;
        public ContainmentComparisonType ContainmentComparison;
        public bool ContainmentComparisonSpecified;
    }

    public abstract class MultipleOperandBooleanExpressionType : SearchExpressionType
    {
        public SearchExpressionType[] Items;
    }

    public class OrType : MultipleOperandBooleanExpressionType
    {
    }

    public class AndType : MultipleOperandBooleanExpressionType
    {
    }

    public class FieldURIOrConstantType
    {
        public object Item;
    }

    public abstract class TwoOperandExpressionType : SearchExpressionType
    {
        public BasePathToElementType Item;
        public FieldURIOrConstantType FieldURIOrConstant;
    }

    public class IsGreaterThanType : TwoOperandExpressionType
    {
    }

    // Items

    public abstract class BaseItemIdType
    {
    }

    public class ItemIdType : BaseItemIdType
    {
        public string Id;
    }

    public class RequestAttachmentIdType : BaseItemIdType
    {
        public string Id;
    }

    public class AttachmentIdType : RequestAttachmentIdType
    {
    }

    public enum BodyTypeType
    {
        HTML,
        Text,
    }

    public class BodyType
    {
        public BodyTypeType BodyType1;
        public string Value;
    }

    public class EmailAddressType
    {
        public string EmailAddress;
    }

    public class SingleRecipientType
    {
        public EmailAddressType Item;
    }

    public class ItemType
    {
        public ItemIdType ItemId;
        public string ItemClass;
        public string Subject;
        public BodyType Body;
        public AttachmentType[] Attachments;
        /// <summary>
        /// The generated EWS ItemType pairs optional value fields such as HasAttachments and
        /// LastModifiedTime with ...Specified flags; this stub has no such flags.
        /// </summary>
        public bool HasAttachments;
        public DateTime LastModifiedTime;
    }

    public class MessageType : ItemType
    {
        public SingleRecipientType From;
        public string InternetMessageId;
    }

    public class PostItemType : ItemType
    {
        public SingleRecipientType From;
        public string InternetMessageId;
    }

    public abstract class AttachmentType
    {
        public AttachmentIdType AttachmentId;
        public string Name;
        public string ContentType;
    }

    public class FileAttachmentType : AttachmentType
    {
        public byte[] Content;
    }

    public class ItemAttachmentType : AttachmentType
    {
        public ItemType Item;
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items;
    }

    // Paging and shapes

    public abstract class BasePagingType
    {
        public int MaxEntriesReturned;
    }

    public class IndexedPageViewType : BasePagingType
    {
        public int Offset;
    }

    /// <summary>
    /// EWS defines IdOnly, Default and AllProperties in that order, so AllProperties is 2 there but
    /// 0 here, and an unset BaseShape reads as AllProperties in this stub rather than IdOnly.
    /// </summary>
    public enum DefaultShapeNamesType
    {
        AllProperties
    }

    public class FolderResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
        public BasePathToElementType[] AdditionalProperties;
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    // Changes

    public abstract class ChangeDescriptionType
    {
        public BasePathToElementType Item;
    }

    public abstract class ItemChangeDescriptionType : ChangeDescriptionType
    {
    }

    public class SetItemFieldType : ItemChangeDescriptionType
    {
        public ItemType Item1;
    }

    public class ItemChangeType
    {
        public BaseItemIdType Item;
        public ItemChangeDescriptionType[] Updates;
    }

    public abstract class FolderChangeDescriptionType : ChangeDescriptionType
    {
    }

    public class SetFolderFieldType : FolderChangeDescriptionType
    {
        public BaseFolderType Item1;
    }

    public class FolderChangeType
    {
        public BaseFolderIdType Item;
        public FolderChangeDescriptionType[] Updates;
    }

    // Impersonation

    public class ConnectingSIDType
    {
        public string PrimarySmtpAddress;
    }

    public class ExchangeImpersonationType
    {
        public ConnectingSIDType ConnectingSID;
    }

    // Requests

    public class FindFolderType
    {
        public FolderResponseShapeType FolderShape;
        public BasePagingType Item;
        public BaseFolderIdType[] ParentFolderIds;
    }

    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;
        public BasePagingType Item;
        public RestrictionType Restriction;
        public BaseFolderIdType[] ParentFolderIds;
    }

    public class GetItemType
    {
        public ItemResponseShapeType ItemShape;
        public BaseItemIdType[] ItemIds;
    }

    public class GetAttachmentType
    {
        public RequestAttachmentIdType[] AttachmentIds;
    }

    public class CreateAttachmentType
    {
        public ItemIdType ParentItemId;
        public AttachmentType[] Attachments;
    }

    public class DeleteAttachmentType
    {
        public RequestAttachmentIdType[] AttachmentIds;
    }

    public class UpdateItemType
    {
        public ItemChangeType[] ItemChanges;
    }

    public class UpdateFolderType
    {
        public FolderChangeType[] FolderChanges;
    }

    // Responses

    public enum ResponseClassType
    {
        Success,
        /// <summary>
        /// Error is 1 in this stub; the generated EWS enum has Warning between Success and Error,
        /// so Error is 2 there, and a Warning response has no value here.
        /// </summary>
        Error,
    }

    /// <summary>
    /// This stub has seven response codes, while EWS defines hundreds, so every code except NoError
    /// has a different numeric value here than in the generated enum.
    /// </summary>
    public enum ResponseCodeType
    {
        NoError,
        ErrorNonExistentMailbox,
        ErrorFolderNotFound,
        ErrorItemNotFound,
        ErrorInvalidAttachmentId,
        ErrorInvalidIdMalformed,
        ErrorInternalServerError,
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass;
        public ResponseCodeType ResponseCode;
        public string MessageText;
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items;
    }

    public abstract class BaseResponseMessageType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    public class FindFolderParentType
    {
        public BaseFolderType[] Folders;
        public bool IncludesLastItemInRange;
    }

    public class FindFolderResponseMessageType : ResponseMessageType
    {
        public FindFolderParentType RootFolder;
    }

    public class FindItemParentType
    {
        public object Item;
        public bool IncludesLastItemInRange;
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    public class ItemInfoResponseMessageType : ResponseMessageType
    {
        public ArrayOfRealItemsType Items;
    }

    public class AttachmentInfoResponseMessageType : ResponseMessageType
    {
        public AttachmentType[] Attachments;
    }

    public class FindFolderResponseType : BaseResponseMessageType
    {
    }

    public class FindItemResponseType : BaseResponseMessageType
    {
    }

    public class GetItemResponseType : BaseResponseMessageType
    {
    }

    public class GetAttachmentResponseType : BaseResponseMessageType
    {
    }

    public class CreateAttachmentResponseType : BaseResponseMessageType
    {
    }

    public class DeleteAttachmentResponseType : BaseResponseMessageType
    {
    }

    public class UpdateItemResponseType : BaseResponseMessageType
    {
    }

    public class UpdateFolderResponseType : BaseResponseMessageType
    {
    }
}
