using Xunit;
using static DiscordBot.Tests.BotFixture;

namespace DiscordBot.Tests
{
    // One test a job of the bot, driven through the stand-in as the guild's members would.
    public class BotTests : IClassFixture<BotFixture>
    {
        /// <summary>
        /// Ids of members and channels in guild.json; Mod is used for commands that Plain is
        /// refused, such as !clear and !close.
        /// </summary>
        private const string Mod = "1282400000000000002", Plain = "1282400000000000003";
        private const string General = "1282371700113270001", Logs = "1282371700113270004";
        private readonly BotFixture _bot;

        public BotTests(BotFixture bot)
        {
            _bot = bot;
        }

        private void MapChannel(string channel, string type)
        {
            // Waits for the bot's confirmation in General, so the mapping is in place before the
            // test goes on.
            _bot.Type($"say {Mod} {General} !addchannel {channel} {type}", Posted(General), $"Channel {channel} has been set as {type}.");
        }

        [Fact]
        public void WithoutTokenPrintsTheMessageAndEnds()
        {
            var lines = new List<string>();
            var bot = Start("src", "DiscordBot", "", null, lines);
            // The timed wait checks that the bot ends; the untimed call then waits until
            // redirected output has been read, so the list is complete.
            Assert.True(bot.WaitForExit(30000));
            bot.WaitForExit();
            Assert.Contains("Bot token is missing. Please set the DISCORD_TOKEN environment variable.", lines);
        }

        [Fact]
        public void ReadyRenamesTheStatusChannel()
        {
            // Mark 0 because the rename happens while the fixture starts, before any test runs.
            _bot.Wait(0, "PATCH /api/v10/channels/1282371700113276940 {\"name\":\"bot online✔\"}");
        }

        [Fact]
        public void PingAnswersPong()
        {
            _bot.Type($"say {Plain} {General} !ping", Posted(General) + "Pong!\"");
        }

        [Fact]
        public void ReceivedMessagesGoToTheLogsChannel()
        {
            MapChannel(Logs, "logs");
            var id = _bot.Say(Plain, General, "hello all");
            // The log line names the channel and the author by name and carries the id returned by
            // Say.
            _bot.Wait(0, Posted(Logs), $"Message received in general from plain: hello all (ID: {id})");
        }

        [Fact]
        public void DeletedMessagesAreLogged()
        {
            MapChannel(Logs, "logs");
            var id = _bot.Say(Plain, General, "soon gone");
            // The log holds the deleted text, so the bot must have kept the message from when it
            // was created.
            _bot.Type($"delete {General} {id}", Posted(Logs), $"Message deleted in general: soon gone (ID: {id})");
        }

        [Fact]
        public void NameChangesAreLogged()
        {
            MapChannel(Logs, "logs");
            _bot.Type($"nick {Plain} Plainy", Posted(Logs), "User plain changed their name to Plainy");
        }

        [Fact]
        public void MembersAreWelcomedAndSeenOff()
        {
            MapChannel("1282371700113270002", "welcome");
            MapChannel("1282371700113270003", "goodbye");
            _bot.Type("join 1282400000000000009 newbie", Posted("1282371700113270002") + "Welcome to the server, <@1282400000000000009>!");
            _bot.Type("leave 1282400000000000009 newbie", Posted("1282371700113270003") + "Goodbye, newbie. We hope to see you again!");
            _bot.Type("leave 1282400000000000008 uncached", Posted("1282371700113270003") + "Goodbye, uncached.");
        }

        [Fact]
        public void ClearDeletesTheLastMessagesAndTheCommand()
        {
            var first = _bot.Say(Plain, General, "one");
            var second = _bot.Say(Plain, General, "two");
            var mark = _bot.Mark;
            var command = _bot.Say(Mod, General, "!clear 2");
            // A single bulk delete must carry both earlier ids and the command's own id.
            _bot.Wait(mark, $"POST /api/v10/channels/{General}/messages/bulk-delete", first, second, command);
            _bot.Wait(mark, Posted(General) + "2 messages deleted.");
            _bot.Type($"say {Plain} {General} !ping", Posted(General) + "Pong!\"");
            // The wait begins after the ping's reply, so only a DELETE issued later than that
            // counts.
            _bot.Wait(_bot.Mark, $"DELETE /api/v10/channels/{General}/messages/");
            // Plain lacks ManageMessages, so the bot answers with the permission error instead of
            // deleting.
            _bot.Type($"say {Plain} {General} !clear 1", Posted(General) + "Error: User requires guild permission ManageMessages.");
        }

        [Fact]
        public void DeleteRemovesTheChannel()
        {
            var mark = _bot.Mark;
            // The channel is given as a mention, <#id>, and the reply names it as junk.
            _bot.Say(Mod, General, "!delete <#1282371700113270005>");
            _bot.Wait(mark, "DELETE /api/v10/channels/1282371700113270005 ");
            _bot.Wait(mark, Posted(General) + "junk has been deleted.");
        }

        [Fact]
        public void CloseNeedsTheRoleAndRenamesTheStatusChannel()
        {
            // Plain lacks the role and gets the refusal; Mod's !close leads to the status channel
            // being renamed to offline.
            _bot.Type($"say {Plain} {General} !close", Posted(General) + "You do not have the required role to execute this command. ❌");
            _bot.Type($"say {Mod} {General} !close", "PATCH /api/v10/channels/1282371700113276940 {\"name\":\"bot offline❌\"}");
        }

        [Fact]
        public void VerifyGivesTheRoleAndCleansUp()
        {
            var before = _bot.Say(Plain, General, "before");
            var mark = _bot.Mark;
            var command = _bot.Say(Plain, General, "!verify");
            // Adds the role to Plain in the guild from guild.json.
            _bot.Wait(mark, $"PUT /api/v10/guilds/1282020081903206522/members/{Plain}/roles/1282372221859270001");
            _bot.Wait(mark, Posted(General) + "You've been verified! 🎉");
            var after = _bot.Say(Mod, General, "after");
            // The bulk delete must include the command but neither the message before it nor the
            // one after it.
            var line = _bot.Wait(mark, $"POST /api/v10/channels/{General}/messages/bulk-delete", command);
            Assert.DoesNotContain(before, line);
            Assert.DoesNotContain(after, line);
        }

        [Fact]
        public void AddChannelSavesTheMappingForTheNextStart()
        {
            MapChannel(Logs, "logs");
            // The mapping is saved to the bot's working folder as guild id, type and channel id
            // joined by colons.
            Assert.Contains($"1282020081903206522:logs:{Logs}", File.ReadAllLines(Path.Combine(_bot.Folder, "guildChannelMappings.txt")));
            _bot.Type($"say {Mod} {General} !addchannel {Logs} nonsense", Posted(General) + "Invalid channel type.");
            // A fresh bot process reads the saved mapping, so messages still reach Logs without
            // another !addchannel.
            _bot.StartBot();
            var id = _bot.Say(Plain, General, "after restart");
            _bot.Wait(0, Posted(Logs), $"(ID: {id})");
        }

        [Fact]
        public void UnknownCommandsReplyWithTheError()
        {
            // An unknown command gets the error text back in the same channel.
            _bot.Type($"say {Mod} {General} !nope", Posted(General) + "Error: Unknown command.");
        }
    }
}
