/*
 * Holds the application settings and the scope list that both token requests in
 * Office365Authentication pass to MSAL.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";

        public const string ReplyUri = "http://localhost";

        public static string[] GraphScopes = new string[4] { Strings.GetString(16962), Strings.GetString(16522), Strings.GetString(16632), Strings.GetString(16771) };
    }
}
