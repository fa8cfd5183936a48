/*
 * Reads a user's Google Calendar data for a timeline, read-only. Each public call first gets an
 * OAuth credential for the timeline key, which is stored in a file-backed token store, and wraps
 * it in a new CalendarService. It then passes that service to GoogleApiService to fetch events or
 * the calendar list. Calendar colour definitions are fetched once, on the first events request,
 * and reused after that.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarService
	{
		private readonly FileDataStore fileDataStore;
		private readonly string applicationSecret;
		private readonly string applicationClientId;
		/// <summary>
		/// Null until the first GetCalendarEvents call fills it. Later calls reuse it without
		/// asking the API again.
		/// </summary>
		private IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> calendarColors;
		public IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> CalendarColors
		{
			get => calendarColors;
			set => calendarColors = value;
		}

		public GoogleCalendarService(string keyPath)
		{
			this.applicationSecret = "_5YM2RuQ_pNRfz-cCaq-fugP";
			this.applicationClientId = "657973023146-lv1at2n3hc6kjugu86mgk8igj7v3bbhl.apps.googleusercontent.com";
			// The true flag makes keyPath be used as a full folder path for the stored tokens.
			this.fileDataStore = new FileDataStore(keyPath, true);
		}

		public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				ClientSecrets secrets = new ClientSecrets()
				{
					ClientId = applicationClientId,
					ClientSecret = applicationSecret
				};

				string[] scopes = new string[] { CalendarService.Scope.CalendarReadonly };
				// The timelineKey is the user key in the token store, so each timeline keeps its
				// own stored authorization. If no token is stored for it, the broker runs the
				// interactive consent flow.
				return await GoogleWebAuthorizationBroker.AuthorizeAsync(
					secrets,
					scopes,
					timelineKey,
					cancellationToken,
					fileDataStore).ConfigureAwait(false);
			}
			catch(ArgumentException)
			{
				throw new Exception("Please check if you have supplied the Google client_secrets.json file. See ReadMe for more information.");
			}
		}

		public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
		{
			// Colours are loaded before events are fetched because GetCalendarEventsAsync is given
			// CalendarColors.
			if(CalendarColors == null)
			{
				await InitializeCalendarColors(timelineKey);
			}

			var service = await this.GetService(timelineKey).ConfigureAwait(false);
			return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
		}

		public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
		{
			var service = await this.GetService(timelineKey).ConfigureAwait(false);
			var calendars = await GoogleApiService.GetCalendarListAsync(service);
			return calendars.Items.Select(this.ToCalendarListItem).ToArray();
		}

		private async Task InitializeCalendarColors(string timelineKey)
		{
			var service = await this.GetService(timelineKey).ConfigureAwait(false);
			CalendarColors = await GoogleApiService.GetColorsAsync(service);
		}

		private async Task<CalendarService> GetService(string timelineKey)
		{
			// CancellationToken.None means callers of GetService cannot cancel authorization.
			var credential = await this.GetCredentialsAsync(timelineKey, CancellationToken.None);
			return new CalendarService(
				new Google.Apis.Services.BaseClientService.Initializer()
				{
					HttpClientInitializer = credential,
					ApplicationName = "ManicTime-GoogleCalendar"
				});
		}

		/// <summary>
		/// Every list item starts unchecked, and the Google background colour is turned into a WPF
		/// brush.
		/// </summary>
		private GoogleCalendarListItem ToCalendarListItem(Google.Apis.Calendar.v3.Data.CalendarListEntry googleCalendar) =>
			new GoogleCalendarListItem
			{
				IsChecked = false,
				Summary = googleCalendar.Summary,
				Id = googleCalendar.Id,
				Description = googleCalendar.Description,
				BackgroundColor = new System.Windows.Media.SolidColorBrush(this.ToMediaColor(ColorHelper.ToArgb(googleCalendar.BackgroundColor))),
			};

		/// <summary>
		/// Splits a packed 32-bit ARGB value into its channels. For example, 0xFF336699 gives
		/// A=255, R=0x33, G=0x66 and B=0x99.
		/// </summary>
		private System.Windows.Media.Color ToMediaColor(int argb)
		{
			var c = System.Drawing.Color.FromArgb(argb);
			return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
		}
	}
}
