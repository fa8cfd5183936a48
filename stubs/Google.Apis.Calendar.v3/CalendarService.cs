// Stand-in for the Google.Apis.Calendar.v3 package, which is not served: the calendar service, the
// resources and requests that the Google calendar plug-in calls, and their data classes, on the
// served Google.Apis client library. Its base address is the setting GOOGLE_CALENDAR_API_URL, else
// Google's own.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public virtual CalendarListResource CalendarList { get; }
        public virtual ColorsResource Colors { get; }
        public virtual EventsResource Events { get; }

        public override string Name => "calendar";

        public override string BaseUri =>
            Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL") is { Length: > 0 } url ? url : "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();
    }

    /// <summary>A GET request of the calendar API; its parameters are the properties marked with RequestParameter.</summary>
    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        /// <summary>
        /// Parameters are registered in this base constructor, before the derived constructor
        /// assigns CalendarId. The generated Google requests instead call InitParameters at the end
        /// of their own constructors. Only parameter descriptions are built here, so no property
        /// value is read at this point.
        /// </summary>
        protected CalendarBaseServiceRequest(IClientService service) : base(service) => InitParameters();

        public override string HttpMethod => "GET";

        protected void AddParameter(string name, string type) =>
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
    }

    public class CalendarListResource(IClientService service)
    {
        public virtual ListRequest List() => new(service);

        public virtual GetRequest Get(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarBaseServiceRequest<CalendarList>
        {
            public ListRequest(IClientService service) : base(service)
            {
            }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string? PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "users/me/calendarList";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("pageToken", "query");
            }
        }

        public class GetRequest : CalendarBaseServiceRequest<CalendarListEntry>
        {
            public GetRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            public override string MethodName => "get";
            public override string RestPath => "users/me/calendarList/{calendarId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path");
            }
        }
    }

    public class ColorsResource(IClientService service)
    {
        public virtual GetRequest Get() => new(service);

        public class GetRequest(IClientService service) : CalendarBaseServiceRequest<Colors>(service)
        {
            public override string MethodName => "get";
            public override string RestPath => "colors";
        }
    }

    public class EventsResource(IClientService service)
    {
        public virtual ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarBaseServiceRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string? PageToken { get; set; }

            /// <summary>Recurring events expanded into their single occurrences.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string? TimeMinRaw { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string? TimeMaxRaw { get; set; }

            /// <summary>The lower bound (exclusive) of the events' end times.</summary>
            public virtual DateTimeOffset? TimeMinDateTimeOffset
            {
                get => TimeMinRaw == null ? null : DateTimeOffset.Parse(TimeMinRaw, System.Globalization.CultureInfo.InvariantCulture);
                set => TimeMinRaw = value?.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>The upper bound (exclusive) of the events' start times.</summary>
            public virtual DateTimeOffset? TimeMaxDateTimeOffset
            {
                get => TimeMaxRaw == null ? null : DateTimeOffset.Parse(TimeMaxRaw, System.Globalization.CultureInfo.InvariantCulture);
                set => TimeMaxRaw = value?.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            }

            public override string MethodName => "list";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path");
                AddParameter("pageToken", "query");
                AddParameter("singleEvents", "query");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry>? Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string? NextPageToken { get; set; }
        public virtual string? ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string? Id { get; set; }
        [JsonProperty("summary")] public virtual string? Summary { get; set; }
        [JsonProperty("description")] public virtual string? Description { get; set; }
        [JsonProperty("backgroundColor")] public virtual string? BackgroundColor { get; set; }
        [JsonProperty("colorId")] public virtual string? ColorId { get; set; }
        public virtual string? ETag { get; set; }
    }

    public class Colors : IDirectResponseSchema
    {
        [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition>? Calendar { get; set; }
        public virtual string? ETag { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")] public virtual string? Background { get; set; }
        [JsonProperty("foreground")] public virtual string? Foreground { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<Event>? Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string? NextPageToken { get; set; }
        public virtual string? ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string? Id { get; set; }
        [JsonProperty("summary")] public virtual string? Summary { get; set; }
        [JsonProperty("location")] public virtual string? Location { get; set; }
        [JsonProperty("start")] public virtual EventDateTime? Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime? End { get; set; }
        public virtual string? ETag { get; set; }
    }

    /// <summary>An event's time: Date ("yyyy-MM-dd") for an all-day event, else the date and time with its offset.</summary>
    public class EventDateTime
    {
        [JsonProperty("date")] public virtual string? Date { get; set; }
        [JsonProperty("dateTime")] public virtual DateTimeOffset? DateTimeDateTimeOffset { get; set; }
    }
}
