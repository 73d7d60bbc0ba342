/*
 * Runs a Discord bot process. It builds the socket client and command service, puts them in a
 * service container, loads the command modules from the entry assembly, then logs in and waits
 * forever. Every incoming message goes through one handler that drops bot messages, lets one fixed
 * user end the process, and passes # or mention-prefixed messages to the command service. New
 * guild members are welcomed in the guild's default channel.
 */
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace ServerWithDiscordBot
{
    class Program
    {
        static void Main(string[] args)
            => new Program().RunDiscordBot().GetAwaiter().GetResult();


        private DiscordSocketClient _bot;
        private CommandService _commands;
        private IServiceProvider _services;

        public async Task RunDiscordBot()
        {
            // The MessageContent intent is needed to read message text for prefixes; when
            // DISCORD_API is set, the REST client is created with that address in place of the
            // default.
            _bot = new DiscordSocketClient(new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMembers | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent,
                RestClientProvider = url => Discord.Net.Rest.DefaultRestClientProvider.Create()(Environment.GetEnvironmentVariable("DISCORD_API") ?? url)
            });
            _commands = new CommandService();

            _services = new ServiceCollection()
                .AddSingleton(_bot)
                .AddSingleton(_commands)
                .BuildServiceProvider();

            string token = "YOUR_BOT_TOKEN";

            // Runs before login so the handler and modules are ready when events arrive; it needs
            // _services already built.
            await RegisterCommands();

            _bot.Log += Bot_Log;
            _bot.UserJoined += _bot_UserJoined;
            await _bot.LoginAsync(TokenType.Bot, token);
            await _bot.StartAsync();
            await _bot.SetGameAsync("#help");
            // An infinite delay keeps the process running after startup.
            await Task.Delay(-1);

        }

        private async Task _bot_UserJoined(SocketGuildUser arg)
        {
            await arg.Guild.DefaultChannel.SendMessageAsync($"Welcome, {arg.Mention}! We're thinking to have a great time with you!");

        }

        private Task Bot_Log(LogMessage arg)
        {
            Console.WriteLine(arg);
            return Task.CompletedTask;
        }

        public async Task RegisterCommands()
        {
            _bot.MessageReceived += _bot_MessageReceived;

            await _commands.AddModulesAsync(Assembly.GetEntryAssembly(), _services);
        }

        private async Task _bot_MessageReceived(SocketMessage arg)
        {

            SocketUserMessage msg = arg as SocketUserMessage;

            if (msg == null || msg.Author.IsBot) return;

            
            // Checked before the prefix, case-insensitively and anywhere in the text, so any
            // message from this Id that contains #stop exits the process.
            if (msg.Content.ToLowerInvariant().Contains("#stop") && msg.Author.Id == 299543465585278976)
            {
                Environment.Exit(0);
            }

            int argPos = 0;
            // On a match, argPos is set past the prefix (for example 1 for #help), so command
            // parsing starts there.
            if (msg.HasStringPrefix("#", ref argPos, StringComparison.Ordinal) || msg.HasMentionPrefix(_bot.CurrentUser, ref argPos))
            {
                var context = new SocketCommandContext(_bot, msg);
                var result = await _commands.ExecuteAsync(context, argPos, _services);

                if (!result.IsSuccess) Console.WriteLine(result.ErrorReason);
            }
        }
    }
}
