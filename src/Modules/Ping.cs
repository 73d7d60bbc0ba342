/*
 * Defines the bot's chat commands, which the command framework discovers and runs. members and
 * help build fixed embeds. hi sends a greeting that depends on the author and channel. clear
 * bulk-deletes recent messages in the channel. prostatus downloads an HTML status page, picks out
 * its status and name divs with HtmlAgilityPack, and shows them in an embed. The methods share no
 * state and each works only from its own Context; members, prostatus and hi answer by direct
 * message when called privately and in the channel otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Discord;
using Discord.WebSocket;
using Discord.Commands;

namespace ServerWithDiscordBot.Modules
{
   /// <summary>
   /// Each public method marked with Command is registered when Program loads modules from the
   /// entry assembly.
   /// </summary>
   public class Ping : ModuleBase<SocketCommandContext>
    {
        [Command("members"), Summary("Says some information about our main members.")]
        public async Task MembersAsync()
        {
            EmbedBuilder b = new EmbedBuilder();

            b.WithTitle("Informations about our members.")
                .AddField("C#", "Developer1(Novice)")
                .AddField("Python", "Member2")
                .AddField("Python", "Member3(Got too many names)***Owner Of The Server***")
                .WithColor(Color.Blue);

            // Context.IsPrivate is true in a direct-message channel, so the embed goes to the user
            // there; otherwise ReplyAsync posts in the channel the command came from.
            if (Context.IsPrivate)
                await Context.User.SendMessageAsync("", false, b.Build());
            else
                await ReplyAsync("", false, b.Build());
        }

        /// <summary>
        /// Both permission attributes are checked before the body runs, so the command fails unless
        /// the bot and the caller each hold Manage Messages in the guild.
        /// </summary>
        [Command("clear"), Summary("Deletes some desired amount of messages.")]
        [RequireBotPermission(GuildPermission.ManageMessages)]
        [RequireUserPermission(GuildPermission.ManageMessages)]

        public async Task clear([Remainder]int amount = 0)
        {
            // A call with no argument gets the default 0, so usage text is posted instead of
            // deleting anything.
            if (amount == 0)
            {
                await Context.Channel.SendMessageAsync("`You need to specify the amount | !clear (amount) | Replace (amount) with anything`");
                return;
            }

             
            // Milliseconds the confirmation stays visible (2.5 seconds) before it is deleted.
            int delay = 2500;
            
            // One extra message is fetched because the newest one is the command itself; for
            // amount 5, the command plus five earlier messages, six in all, are fetched and
            // deleted together.
            var messagesToDelete = await Context.Channel.GetMessagesAsync(amount+1).FlattenAsync();
            // Bulk deletion is available on ITextChannel, hence the cast of the channel.
            await ((ITextChannel)Context.Channel).DeleteMessagesAsync(messagesToDelete);
            if (amount == 1)
            {

                // The confirmation reports the requested amount, which does not count the removed
                // command message.
                var m = await Context.Channel.SendMessageAsync($"`{Context.User.Username} deleted {amount} messages`");
                await Task.Delay(delay);
                await m.DeleteAsync();
            }
            else
            {
               var n = await Context.Channel.SendMessageAsync($"`{Context.User.Username} deleted {amount} messages`");
                await Task.Delay(delay);
                await n.DeleteAsync();
            }
        }

        /// <summary>
        /// RunMode.Async runs the command in its own task, so the page download does not hold up
        /// handling of other incoming events.
        /// </summary>
        [Command("prostatus", RunMode = RunMode.Async), Summary("Pokemon Revolution Online server status viewer.")]
        public async Task ProStatus()
        {
            var moltURL = "https://pokemonrevolution.net/img/icons/moltres.png";
            var zapURL = "https://pokemonrevolution.net/img/icons/zapdos.png";
            var artURL = "https://pokemonrevolution.net/img/icons/articuno.png";
            // The PRO_STATUS_URL environment variable overrides the status page address when set.
            var url = Environment.GetEnvironmentVariable("PRO_STATUS_URL") ?? "https://pokemonrevolution.net/status.php";
            using System.Net.Http.HttpClient cl = new System.Net.Http.HttpClient();
            var html = await cl.GetStringAsync(url);
            HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();

            htmlDocument.LoadHtml(html);

            // Collects every div whose whole class attribute equals status, in document order; a
            // div with an extra class next to it does not match.
            var tdStatus = htmlDocument.DocumentNode.Descendants("div")
                                    .Where(node => node.GetAttributeValue("class", "")
                                    .Equals("status")).ToList();

            var spanServerName = htmlDocument.DocumentNode.Descendants("div")
                                    .Where(node => node.GetAttributeValue("class", "")
                                    .Equals("terms")).ToList();

            // The first three matches are read as three servers in page order and paired by index
            // with the name divs; newlines are stripped so each text fits in one field.
            var serverRed = tdStatus[0].InnerText.Replace("\n", "");
            var serverBlue = tdStatus[1].InnerText.Replace("\n", "");
            var serverYellow = tdStatus[2].InnerText.Replace("\n", "");

            EmbedBuilder eb = new EmbedBuilder();

            var random = new Random();
            // The upper bound of Next is exclusive, so s is 0, 1 or 2 and exactly one case below
            // sets the thumbnail.
            int s = random.Next(0, 3);
            string thumbUrl = "St";

            switch (s)
            {
                case 0:
                    thumbUrl = moltURL;
                    break;
                case 1:
                    thumbUrl = artURL;
                    break;
                case 2:
                    thumbUrl = zapURL;
                    break;

            }

            // Each field pairs the name text at an index with the status text at the same index,
            // wrapped in a css code block so the client colours it.
            eb.WithThumbnailUrl(thumbUrl)
                .AddField(spanServerName[0].InnerText.Replace("\n", ""), "```css\n" + serverRed + "```")
                .AddField(spanServerName[1].InnerText.Replace("\n", ""), "```css\n" + serverBlue + "```")
                .AddField(spanServerName[2].InnerText.Replace("\n", ""), "```css\n" + serverYellow + "```")
                .WithColor(Color.Red)
                .WithFooter("I was made by Developer1", "https://i.gyazo.com/1ba1564bcc2fb56974a9860eecf82dc2.png");

            if (Context.IsPrivate)
                await Context.User.SendMessageAsync("", false, eb.Build());
            else
                await ReplyAsync("", false, eb.Build());
        }

        [Command("hi")]
        public async Task hiReply()
        {
            // The fixed author Id is tested first, so that user gets the special greeting even in
            // a private channel.
            if (Context.Message.Author.Id == 299543465585278976)
            await ReplyAsync($"{Context.User.Mention} Hi Master! " + ":heart:");
            else if (Context.IsPrivate)
            await Context.User.SendMessageAsync($"{Context.User.Mention} Hi There!");
            else
            await ReplyAsync($"{Context.User.Mention} Hi There!");
        }

        [Command("help")]
        public async Task helpReply()
        {
            EmbedBuilder eb = new EmbedBuilder();

            eb.AddField("help", "Displays this message")
            .AddField("prostatus", "Displays Pokemon Revolution Online server status.")
            .AddField("clear", "Deletes the specified amount of messages.(Requires adminstrator permission)")
            .AddField("members", "Displays some information about our main members.")
            .WithColor(Color.Green)
            .WithFooter("I was made by Developer1", "https://i.gyazo.com/1ba1564bcc2fb56974a9860eecf82dc2.png");
            // The embed always goes by direct message, even when help is called in a guild
            // channel; the text names # as the prefix, matching the check in Program's message
            // handler.
            await Context.User.SendMessageAsync("***Hi! My command prefix is*** `#`", false, eb.Build());
        }


    }
}
