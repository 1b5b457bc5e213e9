// The EWS client of the legacy path: the service contract, its WCF client and the FindItem message and data
// types, shaped as a client generated from the EWS schema, with only the members that the part uses.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// Operation wrappers live in the messages namespace, and shared data such as folder ids and
    /// calendar items lives in types. XmlSerializer writes and matches each type's elements only in
    /// the namespace that its XmlType names.
    /// </summary>
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// XmlSerializerFormat makes WCF serialize with XmlSerializer, so the Xml attributes below
        /// shape the XML, and SupportFaults reads SOAP faults through it too. ReplyAction "*"
        /// accepts a reply with any action.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// IsWrapped false puts the body member straight into the SOAP body, so the FindItem element is
    /// the body's only child, while DateTimePrecision travels as a SOAP header.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>The impersonation, mailbox culture, server version, time zone context and management role
        /// headers are left out: this client sends none of them.</summary>
        public FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestVersion, object timeZoneContext,
            DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    /// <summary>
    /// The element name is set in the attribute because a C# member cannot share its class's name;
    /// the member still reads the FindItemResponse element.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Written as a CalendarView element, which asks for the items between StartDate and
        /// EndDate, with recurring series expanded into single occurrences.
        /// </summary>
        [XmlElement("CalendarView")]
        public CalendarViewType Item;

        /// <summary>
        /// Written as ParentFolderIds with one DistinguishedFolderId element per entry in the types
        /// namespace; only that subclass has an element name here.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds;

        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned;

        /// <summary>
        /// XmlSerializer's Specified pattern writes MaxEntriesReturned only when this is true. It
        /// defaults to false, so with it left unset no limit is sent.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;

        /// <summary>
        /// XmlSerializer writes a DateTime with its Kind: Utc gets a Z, Local gets the machine's
        /// offset and Unspecified gets none. The caller's Kind therefore decides which instant the
        /// server reads.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    /// <summary>
    /// Enum values are written by name, so their casing is the schema's. Each request enum has a
    /// single member, so nothing else can be sent.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType { calendar }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType { Shallow }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType { Default }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType { Seconds }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Each FindItemResponseMessage element is read as a FindItemResponseMessageType; its
        /// ResponseClass and ResponseCode tell whether RootFolder holds results.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;

        public string ResponseCode;

        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only the Items element is mapped, so Item holds an ArrayOfRealItemsType or stays null,
        /// and a reader has to cast it.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are mapped; the serializer skips items of other kinds in the
        /// list.
        /// </summary>
        [XmlElement("CalendarItem")]
        public CalendarItemType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType
    {
        public ItemIdType ItemId;

        public string Subject;

        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories;

        public DateTime Start;

        public DateTime End;

        public bool IsAllDayEvent;

        public string Location;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
    }
}
