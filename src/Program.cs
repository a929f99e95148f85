/*
 * Runs a Discord bot that copies its log lines and message activity to per-guild log channels,
 * greets and bids farewell to members, and answers commands that start with "!". RunBotAsync
 * builds the client and the command service, plus a service provider that also holds this Program
 * instance, so the nested Commands module gets it through its constructor and works directly on
 * its client and mapping dictionary. That dictionary maps a guild ID to role names and then to
 * channel IDs. It is loaded from a colon-separated text file before commands are registered and
 * before login, and the whole file is rewritten each time a command changes it. The event handlers
 * look up the "logs", "welcome" and "goodbye" names to decide where to post.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.Net.Rest;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;

namespace DiscordBot
{
    class Program
    {
        private DiscordSocketClient _client;
        private CommandService _commands;
        private IServiceProvider _services;
        /// <summary>
        /// A relative path, so the file is read from and written to the process working directory.
        /// </summary>
        private const string FilePath = "guildChannelMappings.txt";
        /// <summary>
        /// Outer key is the guild ID, inner key is a lowercase role name such as "logs", and the
        /// value is a channel ID; the event handlers and the Commands module read and write this
        /// same instance.
        /// </summary>
        private Dictionary<ulong, Dictionary<string, ulong>> _guildChannelMappings;

        /// <summary>
        /// Blocks on the async entry point, which never returns after a successful start because of
        /// the infinite delay at its end, so the process stays alive.
        /// </summary>
        static void Main(string[] args)
            => new Program().RunBotAsync().GetAwaiter().GetResult();

        public async Task RunBotAsync()
        {
            // GuildMembers is required for the join, leave and member-update events, and
            // MessageContent fills message.Content for command parsing and logging; the
            // 100-message cache lets MessageDeleted see the content of recent messages; if
            // DISCORD_API_URL is set, it replaces the base URL the library passes in.
            var config = new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.Guilds
                    | GatewayIntents.GuildMembers
                    | GatewayIntents.GuildMessages
                    | GatewayIntents.MessageContent,
                MessageCacheSize = 100,
                RestClientProvider = url => DefaultRestClientProvider.Instance(Environment.GetEnvironmentVariable("DISCORD_API_URL") ?? url)
            };
            _client = new DiscordSocketClient(config);
            _commands = new CommandService();
            // Registering this instance lets the command service construct Commands with the same
            // Program, sharing its client and mappings.
            _services = new ServiceCollection()
                .AddSingleton(_client)
                .AddSingleton(_commands)
                .AddSingleton(this)
                .BuildServiceProvider();
            // Handlers are attached before login so no gateway event is missed.
            _client.Log += Log;
            _client.MessageReceived += HandleCommandAsync;
            _client.MessageDeleted += MessageDeletedAsync;
            _client.Ready += ReadyAsync;
            _client.UserJoined += UserJoinedAsync;
            _client.UserLeft += UserLeftAsync;
            _client.GuildMemberUpdated += GuildMemberUpdatedAsync;
            // Runs before login, so every handler that dereferences _guildChannelMappings finds it
            // already built.
            LoadGuildChannelMappings();
            // Scans the entry assembly for modules, which picks up the nested Commands class.
            await RegisterCommandsAsync();

            string token = Environment.GetEnvironmentVariable("DISCORD_TOKEN");
            // Returning here ends Main, and with it the process, without ever connecting.
            if (string.IsNullOrEmpty(token))
            {
                Console.WriteLine("Bot token is missing. Please set the DISCORD_TOKEN environment variable.");
                return;
            }

            // Log in and start the bot
            await _client.LoginAsync(TokenType.Bot, token, true); // Pass the token
            await _client.StartAsync();

            // A delay of -1 waits forever, keeping the event handlers running.
            await Task.Delay(-1);
        }

        /// <summary>
        /// Writes to the console, then sends the same text to the mapped "logs" channel of every
        /// guild the client is in, one guild after another. Guilds with no mapping are skipped
        /// silently; a mapping that doesn't resolve to a text channel only produces a console note.
        /// </summary>
        private async Task Log(LogMessage log)
        {
            Console.WriteLine(log);
            foreach (var guild in _client.Guilds)
            {
                var guildId = guild.Id;
                if (_guildChannelMappings.TryGetValue(guildId, out var channelMappings) && channelMappings.TryGetValue("logs", out var logChannelId))
                {
                    if (_client.GetChannel(logChannelId) is ITextChannel logChannel)
                    {
                        await logChannel.SendMessageAsync(log.ToString());
                    }
                    else
                    {
                        Console.WriteLine($"Log channel with ID {logChannelId} not found in guild {guildId}.");
                    }
                }
            }
        }

        /// <summary>
        /// Scoped to a single guild: a null guild, as in a direct message, gets console output
        /// only. The channel's GuildId must also match, so a mapped ID that belongs to another
        /// guild's channel is reported instead of used.
        /// </summary>
        private async Task LogToGuildAsync(LogMessage log, IGuild guild)
        {
            Console.WriteLine(log);
            if (guild == null) return;
            if (_guildChannelMappings.TryGetValue(guild.Id, out var channelMappings) && channelMappings.TryGetValue("logs", out var logChannelId))
            {
                if (_client.GetChannel(logChannelId) is ITextChannel logChannel && logChannel.GuildId == guild.Id)
                {
                    await logChannel.SendMessageAsync(log.ToString());
                }
                else
                {
                    Console.WriteLine($"Log channel with ID {logChannelId} not found in guild {guild.Id}.");
                }
            }
        }
        /// <summary>
        /// If the fixed channel resolves from the cache, it is renamed to the online label and
        /// readiness is logged. Otherwise the guild and channel are looked up separately only to
        /// log which lookup failed, and no rename happens even when the channel is found there. All
        /// output goes through Log, so it reaches every guild's log channel.
        /// </summary>
        private async Task ReadyAsync()
        {
            var statusChannel = _client.GetChannel(1282371700113276940) as ITextChannel;
            if (statusChannel == null)
            {
                var guild = _client.GetGuild(1282020081903206522);
                if (guild != null)
                {
                    var channel = guild.GetTextChannel(1282371700113276940);
                    if (channel == null)
                    {
                        await Log(new LogMessage(LogSeverity.Error, "Bot", "Channel not found in the guild."));
                    }
                    else
                    {
                        await Log(new LogMessage(LogSeverity.Info, "Bot", $"Channel found in the guild: {channel.Name}."));
                    }
                }
                else
                {
                    await Log(new LogMessage(LogSeverity.Error, "Bot", "Guild not found."));
                }
            }
            else
            {
                await statusChannel.ModifyAsync(x => x.Name = "bot online✔");
                await Log(new LogMessage(LogSeverity.Info, "Bot", "Bot is now connected and ready."));
            }
        }
        /// <summary>
        /// Logs a deletion only when both the message and its channel are in the client cache, so
        /// deletions of uncached messages are dropped. A DM channel casts to null, so the log goes
        /// to the console only.
        /// </summary>
        private async Task MessageDeletedAsync(Cacheable<IMessage, ulong> cacheableMessage, Cacheable<IMessageChannel, ulong> cacheableChannel)
        {
            if (cacheableMessage.HasValue && cacheableChannel.HasValue)
            {
                var message = cacheableMessage.Value;
                var channel = cacheableChannel.Value;
                string logMessage = $"Message deleted in {channel.Name}: {message.Content} (ID: {message.Id})";
                await LogToGuildAsync(new LogMessage(LogSeverity.Info, "MessageDeleted", logMessage), (channel as IGuildChannel)?.Guild);
            }
        }
        public async Task RegisterCommandsAsync()
        {
            await _commands.AddModulesAsync(Assembly.GetEntryAssembly(), _services);
        }

        private async Task HandleCommandAsync(SocketMessage arg)
        {
            // Drops system messages and messages from any bot, including this one, so the bot
            // never reacts to its own replies or log posts.
            if (!(arg is SocketUserMessage message) || message.Author.IsBot) return;

            var context = new SocketCommandContext(_client, message);

            int argPos = 0;
            // Every message from a user is logged before the prefix check, so ordinary chat also
            // appears in the guild's log channel.
            string logMessageText = $"Message received in {message.Channel.Name} from {message.Author.Username}: {message.Content} (ID: {message.Id})";
            var logMessage = new LogMessage(LogSeverity.Info, "MessageReceived", logMessageText);
            var messageGuild = (message.Channel as SocketGuildChannel)?.Guild;
            await LogToGuildAsync(logMessage, messageGuild);

            // On a match, argPos advances past the prefix: for "!clear 5" it becomes 1, and the
            // command service parses "clear 5".
            if (message.HasStringPrefix("!", ref argPos))
            {
                var result = await _commands.ExecuteAsync(context, argPos, _services);

                // Covers unknown commands, bad arguments and failed permission checks. For
                // RunMode.Async commands the result comes back before the command body runs, so
                // their later errors are not reported here.
                if (!result.IsSuccess)
                {
                    string errorText = $"Command failed: {result.ErrorReason}";
                    var errorLogMessage = new LogMessage(LogSeverity.Error, "Command", errorText);
                    await LogToGuildAsync(errorLogMessage, messageGuild);

                    await context.Channel.SendMessageAsync($"Error: {result.ErrorReason}");
                }
            }
        }
                    /// <summary>
                    /// Expects one "guildId:name:channelId" line per mapping; for example,
                    /// "123:logs:456" sets [123]["logs"] to 456. A line is skipped unless it has
                    /// exactly three parts, two parsable IDs and a non-blank name. A later line
                    /// with the same guild and name overwrites an earlier one, and a missing file
                    /// leaves the dictionary empty.
                    /// </summary>
                    private void LoadGuildChannelMappings()
            {
                _guildChannelMappings = new Dictionary<ulong, Dictionary<string, ulong>>();
                if (File.Exists(FilePath))
                {
                    var lines = File.ReadAllLines(FilePath);
                    foreach (var line in lines)
                    {
                        var parts = line.Split(':');
                        if (parts.Length == 3 && ulong.TryParse(parts[0], out var guildId) && !string.IsNullOrWhiteSpace(parts[1]) && ulong.TryParse(parts[2], out var channelId))
                        {
                            if (!_guildChannelMappings.ContainsKey(guildId))
                            {
                                _guildChannelMappings[guildId] = new Dictionary<string, ulong>();
                            }
                            _guildChannelMappings[guildId][parts[1]] = channelId;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes one line per guild and name pair in the format the loader reads, replacing
            /// the whole file. The names addchannel accepts contain no colon, so each line splits
            /// back into three parts.
            /// </summary>
            private void SaveGuildChannelMappings()
            {
                var lines = new List<string>();
                foreach (var guild in _guildChannelMappings)
                {
                    foreach (var channel in guild.Value)
                    {
                        lines.Add($"{guild.Key}:{channel.Key}:{channel.Value}");
                    }
                }
                File.WriteAllLines(FilePath, lines);
            }

                    private async Task UserJoinedAsync(SocketGuildUser user)
            {
                // Looks the channel up in the joining user's own guild, so a mapped ID from
                // another guild, or one that is not a text channel, yields null and no message is
                // sent.
                if (_guildChannelMappings.TryGetValue(user.Guild.Id, out var channelMappings) && channelMappings.TryGetValue("welcome", out var welcomeChannelId))
                {
                    var welcomeChannel = user.Guild.GetTextChannel(welcomeChannelId);
                    if (welcomeChannel != null)
                    {
                        await welcomeChannel.SendMessageAsync($"Welcome to the server, {user.Mention}!");
                    }
                }
            }

            private async Task UserLeftAsync(SocketGuild guild, SocketUser user)
            {
                // Same lookup as the welcome path, but names the user by Username, since a
                // departed user cannot usefully be mentioned.
                if (_guildChannelMappings.TryGetValue(guild.Id, out var channelMappings) && channelMappings.TryGetValue("goodbye", out var goodbyeChannelId))
                {
                    var goodbyeChannel = guild.GetTextChannel(goodbyeChannelId);
                    if (goodbyeChannel != null)
                    {
                        await goodbyeChannel.SendMessageAsync($"Goodbye, {user.Username}. We hope to see you again!");
                    }
                }
            }

            private async Task GuildMemberUpdatedAsync(Cacheable<SocketGuildUser, ulong> before, SocketGuildUser after)
            {
                // The previous state exists only if the member was cached before the update.
                var beforeUser = before.HasValue ? before.Value : null;

                if (beforeUser == null) return; // Can't compare if the old state is null

                // DisplayName falls back to the username when there is no nickname, so both
                // nickname and username changes are caught; the message pairs the old username
                // with the new display name.
                if (beforeUser.DisplayName != after.DisplayName) // Check if the name changed
                {
                    string logMessageText = $"User {beforeUser.Username} changed their name to {after.DisplayName}";
                    var logMessage = new LogMessage(LogSeverity.Info, "NameChange", logMessageText);
                    await LogToGuildAsync(logMessage, after.Guild);
                }
            }

            /// <summary>
            /// Built by the command service for each command, with Program injected; as a nested
            /// class it can reach Program's private client, mappings and save method.
            /// </summary>
            public class Commands : ModuleBase<SocketCommandContext>
            {
                private readonly Program _program;

                public Commands(Program program)
                {
                    _program = program;
                }

                [Command("clear", RunMode = RunMode.Async)]
                [RequireUserPermission(GuildPermission.ManageMessages)]
                public async Task ClearAsync(int amount)
                {
                    // Fetches amount + 1 so the "!clear" message itself is removed as well:
                    // "!clear 5" deletes six messages. Async run mode keeps the 5-second wait
                    // before removing the confirmation off the gateway handler.
                    var messages = await Context.Channel.GetMessagesAsync(amount + 1).FlattenAsync();
                    await ((ITextChannel)Context.Channel).DeleteMessagesAsync(messages);
                    var deleteMessage = await ReplyAsync($"{amount} messages deleted.");
                    await Task.Delay(5000); // Wait for 5 seconds
                    await deleteMessage.DeleteAsync();
                }

                [Command("ping")]
                public async Task PingAsync()
                {
                    await ReplyAsync("Pong!");
                }

                [Command("delete")]
                [RequireUserPermission(GuildPermission.ManageChannels)]
                public async Task DeleteChannelAsync(IGuildChannel channel)
                {
                    var user = Context.User as SocketGuildUser;
                    ulong requiredRoleId = 1282372221859270718;

                    // Both the ManageChannels permission and this specific role are needed to
                    // delete a channel.
                    if (!user.Roles.Any(role => role.Id == requiredRoleId))
                    {
                        await ReplyAsync("You do not have the required role to execute this command. ❌");
                        return;
                    }

                    await channel.DeleteAsync();
                    // No reply is sent when the current channel was the one deleted, because there
                    // would be nowhere to post it.
                    if (channel.Id != Context.Channel.Id) await ReplyAsync($"{channel.Name} has been deleted.");
                }

                [Command("close")]
                public async Task CloseAsync()
                {
                    var user = Context.User as SocketGuildUser;
                    ulong requiredRoleId = 1282372221859270718;

                    if (!user.Roles.Any(role => role.Id == requiredRoleId))
                    {
                        await ReplyAsync("You do not have the required role to execute this command. ❌");
                        return;
                    }

                    // Only renames the fixed status channel to the offline label; the client keeps
                    // running.
                    var statusChannel = _program._client.GetChannel(1282371700113276940) as ITextChannel;
                    if (statusChannel != null)
                    {
                        await statusChannel.ModifyAsync(x => x.Name = "bot offline❌");
                    }
                }

                [Command("verify", RunMode = RunMode.Async)]
                public async Task VerifyCommand()
                {
                    var user = Context.User as IGuildUser;
                    // Takes the first guild role named exactly "member", matching case.
                    var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "member");

                    if (role != null)
                    {
                        await user.AddRoleAsync(role);
                        var reply = await ReplyAsync("You've been verified! 🎉");

                        // Delete the command message and the bot's reply after a delay
                        await Task.Delay(10000); // Wait for 10 seconds
                        // After the 10-second wait, the command and the reply are removed in one
                        // bulk deletion.
                        var messages = new IMessage[] { Context.Message, reply }; // The command message and the bot's reply
                        await ((ITextChannel)Context.Channel).DeleteMessagesAsync(messages); // Delete the command message and the bot's reply
                    }
                    else
                    {
                        await ReplyAsync("Verification role not found. 😕");
                    }
                }

                [Command("addchannel")]
                [RequireUserPermission(GuildPermission.ManageChannels)]
                public async Task AddChannelAsync(ulong channelId, string channelType)
                {
                    var validChannelTypes = new List<string> { "welcome", "goodbye", "general", "logs" };

                    // The type is compared and stored in lowercase, matching the lowercase keys
                    // the event handlers look up.
                    if (!validChannelTypes.Contains(channelType.ToLower()))
                    {
                        await ReplyAsync("Invalid channel type. Valid types are: welcome, goodbye, general, logs.");
                        return;
                    }

                    var guildId = Context.Guild.Id;
                    if (!_program._guildChannelMappings.ContainsKey(guildId))
                    {
                        _program._guildChannelMappings[guildId] = new Dictionary<string, ulong>();
                    }

                    // The channel ID is stored without checking that it exists or belongs to this
                    // guild; the save right after persists it so it survives restarts.
                    _program._guildChannelMappings[guildId][channelType.ToLower()] = channelId;
                    _program.SaveGuildChannelMappings();

                    await ReplyAsync($"Channel {channelId} has been set as {channelType}.");
                }
            }
    }
}
