/*
 * Central launcher settings, fixed when the class first initializes: the API address and server
 * host read environment variables and fall back to built-in values, and the game and settings
 * paths sit under the user's roaming application-data folder.
 */
using System;
using System.IO;

namespace SeltaVo
{
    public static class AppConfig
    {
        public static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("MIVEFEN_API_URL") ?? "https://api.blockrealm.example/";
        public static readonly string ServerHost = Environment.GetEnvironmentVariable("MIVEFEN_SERVER_HOST") ?? "203.0.113.10";
        public const int ServerPort = 19101;
        public const string WebsiteUrl = "https://blockrealm.example";
        public const string RegisterUrl = "https://blockrealm.example/kayit";
        public const string DiscordUrl = "https://discord.gg/INVITE_CODE";
        
        public static readonly string GameDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            ".peltariasmp"
        );

        /// <summary>
        /// Must stay below GameDirectory, because static fields initialize in textual order.
        /// </summary>
        public static readonly string SettingsFile = Path.Combine(GameDirectory, "launcher_settings.json");

        public const string LauncherName = "MiveFen";
        public const string LauncherVersion = "2.0.0";
    }
}
