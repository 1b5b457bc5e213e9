/*
 * Fetches calendar items for one mailbox from the Exchange Web Services SOAP endpoint, using basic
 * authentication over HTTPS. The public method builds the binding, the client and a date-bounded
 * calendar view. It then hands them to a private overload that sends one FindItem request and
 * turns the first response message into calendar items. The client is closed on success, or
 * aborted and the exception rethrown if anything fails.
 */
using Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>
        /// Return a list of calendar items.
        /// </summary>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // Transport mode with Basic credentials sends the username and password in the HTTP
            // header, so the endpoint constant must be an https address.
            var binding = new BasicHttpBinding()
            {
                Security =
                {
                    Mode = BasicHttpSecurityMode.Transport,
                    Transport = { ClientCredentialType = HttpClientCredentialType.Basic }
                }
            };

            var address = new EndpointAddress(new Uri(ExchangeCalendarLoaderPluginConstants.CalendarOffice365LegacyApiEndpoint));
            var client = new ExchangeServicePortTypeClient(binding, address);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;
            // MaxEntriesReturned caps the result, so a range holding more items than the constant
            // comes back truncated; without the Specified flag the serializer leaves the cap out.
            var calendarView = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = ExchangeCalendarLoaderPluginConstants.CalendarOffice365LegacyApiMaxEntriesCount,
                MaxEntriesReturnedSpecified = true
            };

            // Close runs only after a successful call, while a failed or faulted channel is torn
            // down with Abort; the bare throw keeps the original stack trace.
            try
            {
                var items = GetCalendarItems(client, calendarView);
                client.Close();
                return items;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }
        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient svc, CalendarViewType view)
        {
            FindItemType findItemRequest = new FindItemType();

            // Identify which folders to search for calendar items.
            findItemRequest.ParentFolderIds = new BaseFolderIdType[1];
            // The array holds a single distinguished calendar folder, so only the signed-in user's
            // default calendar is searched, and Shallow traversal skips its subfolders.
            findItemRequest.ParentFolderIds[0] = new DistinguishedFolderIdType();
            ((DistinguishedFolderIdType)findItemRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            // Identify any necessary paging instructions if the default system limits are to be changed.
            findItemRequest.Item = view;
            // Identify the traversal type for the search. Either 'Deep' or 'Shallow'.
            findItemRequest.Traversal = ItemQueryTraversalType.Shallow;
            // Identify what information to render and return in the response message.
            findItemRequest.ItemShape = new ItemResponseShapeType() { BaseShape = DefaultShapeNamesType.Default };

            // Only the time precision and the request body are set; the other header arguments
            // stay null.
            FindItemResponse findItemResponse = svc.FindItem(new FindItemRequest(
                null, //impersonation
                null,
                null,
                null,
                DateTimePrecisionType.Seconds,
                null,
                findItemRequest
            ));

            // Just the first response message is checked, matching the single folder requested; a
            // non-success class becomes an exception carrying its code and text.
            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format(
                    ExchangeCalendarLoaderPluginConstants.CalendarOffice365LegacyApiExceptionMessage,
                    findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                    findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText
                ));

            var root = ((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder;
            var items = (ArrayOfRealItemsType)root.Item;
            // An empty folder yields a null array rather than an empty one, so it is mapped to an
            // empty array here.
            if (items.Items == null)
                return new CalendarItemType[0];
            // The query is deferred, so the cast to CalendarItemType runs when the caller
            // enumerates, after the client is closed.
            return (from i in items.Items select (CalendarItemType)i);
        }
    }
}
