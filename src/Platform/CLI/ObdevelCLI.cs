/*
 * Runs `obdevel` mail commands from a terminal by turning each command into an MCP tool call and
 * posting it as JSON-RPC to Obdevel.email's local HTTP endpoint. Run attaches Terminal,
 * Command.Parse splits the arguments after --cli into words and options, and Perform picks a
 * command that builds tool arguments and hands them to Call. Call goes through Request, which
 * checks the Command Line setting and token and can start the app and retry, then through the HTTP
 * Send. Show turns the text that comes back into JSON, ids, counts, template lines or a readable
 * rendering. Every message passes through Terminal's one output buffer, and Failure carries the
 * exit code back to Run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using Obdevel.Platform.MCP;

namespace Obdevel.Platform.CLI;

//
// The command line, as `obdevel`.
//
// It sends Obdevel.email the same JSON-RPC requests Obdevel.email takes from an MCP client, so everything obdevel
// can do is what Settings → Command Line allows.
//

internal static class ObdevelCLI
{
	/// <summary>
	/// The switch that marks a command-line launch; Run ignores every argument up to and including
	/// it.
	/// </summary>
	public const string Argument = "--cli";

	/// <summary>
	/// Exit codes: 0 on success, 1 for a failed or refused action, 2 for wrong usage and 3 when the
	/// app can't be reached or used.
	/// </summary>
	private const int UsageExit = 2;
	private const int UnreachableExit = 3;

	private const string Help =
		"obdevel: your Obdevel.email mail, from the terminal.\r\n" +
		"\r\n" +
		"obdevel help COMMAND shows one command.\r\n" +
		"\r\n" +
		"Reading\r\n" +
		"  obdevel inbox [--unread] [--account ADDRESS] [--limit N]\r\n" +
		"  obdevel list MAILBOX         sent, drafts, archive, flagged, spam or all\r\n" +
		"  obdevel search WORDS…        like \"invoice from Stripe this month\"\r\n" +
		"  obdevel read ID              one email in full\r\n" +
		"  obdevel thread ID            its whole conversation\r\n" +
		"  obdevel accounts | folders | labels\r\n" +
		"  obdevel open ID              show it in Obdevel's window\r\n" +
		"\r\n" +
		"Organising\r\n" +
		"  obdevel archive ID…          obdevel trash ID…          obdevel junk ID…\r\n" +
		"  obdevel not-spam ID…\r\n" +
		"  obdevel mark read|unread|flagged|unflagged ID…\r\n" +
		"  obdevel move FOLDER ID…\r\n" +
		"\r\n" +
		"Writing\r\n" +
		"  obdevel send --to … --subject … [--body TEXT] [--yes]\r\n" +
		"  obdevel reply ID [--all] [--body TEXT] [--yes]\r\n" +
		"  obdevel draft [--to …] [--subject …] [--reply-to ID [--all]] [--body TEXT]\r\n" +
		"  Without --body, the text is read from standard input. Sending asks first, unless --yes.\r\n" +
		"  Also --cc, --bcc, --from ADDRESS and --send-at 2026-11-20T09:00.\r\n" +
		"\r\n" +
		"For scripts and the terminal\r\n" +
		"  obdevel status               the unread count, for status bars\r\n" +
		"  obdevel version\r\n" +
		"\r\n" +
		"Everything else\r\n" +
		"  obdevel tools [TOOL]         what Obdevel can do, and each tool's arguments\r\n" +
		"  obdevel call TOOL [JSON | name=value …]\r\n" +
		"\r\n" +
		"Options\r\n" +
		"  --json                     the answer as JSON, for scripts\r\n" +
		"  --ids                      only the emails' ids, a line each\r\n" +
		"  --format TEMPLATE          a line each: '{when}\\t{name}\\t{subject}', also {id} {from}\r\n" +
		"                             {address} {to} {date} {preview} {account} {unread}\r\n" +
		"  --count                    how many emails\r\n" +
		"  --dry-run                  says what would change, and changes nothing\r\n" +
		"  ID… can be - to read ids from standard input:\r\n" +
		"  obdevel search newsletter --ids | obdevel archive -\r\n" +
		"\r\n" +
		"Turn it on, and choose what it can do, in Obdevel.email → Settings → Command Line.";

	public static int Run(string[] args)
	{
		// Terminal must be attached before parsing or printing, because every later write and read
		// uses the handles it sets up.
		Terminal.Attach();

		// For `app.exe --cli inbox --unread`, only `inbox --unread` is parsed; without --cli the
		// list is empty and Perform prints the full help.
		var command = Command.Parse(args.SkipWhile(a => a != Argument).Skip(1));

		// Failure messages are printed as they are with their own exit code; any other exception
		// prints its message and exits 1. Output is flushed in every case.
		try
		{
			Perform(command);
			return 0;
		}
		catch (Failure failure)
		{
			Terminal.Error(failure.Message);
			return failure.Exit;
		}
		catch (Exception exception)
		{
			Terminal.Error(exception.Message);
			return 1;
		}
		finally
		{
			Terminal.Flush();
		}
	}

	//

	private static void Perform(Command command)
	{
		// The version check comes before the empty-words check, so both `obdevel --version` and
		// `obdevel version` work.
		var words = command.Words;

		if (command.Has("version") || words.FirstOrDefault() is "version")
		{
			Terminal.Line($"obdevel {AppVersion} (Obdevel.email for Windows)");
			return;
		}

		if (words.Count is 0)
		{
			Terminal.Line(Help);
			return;
		}

		var name = words[0];
		var rest = words.Skip(1).ToList();

		if (name is "help")
		{
			// `obdevel help` alone prints the full help; `obdevel help move` prints that command's
			// help, and an unknown name gets a message instead.
			Terminal.Line(rest.Count is 0 ? Help : HelpFor(rest[0]));
			return;
		}

		// `obdevel inbox --help`, `-h` and `/?` show that command's help instead of running it.
		if (command.Has("help"))
		{
			Terminal.Line(HelpFor(name));
			return;
		}

		switch (name)
		{
			case "inbox":
			{
				Show(Call("list_emails", ListArguments("inbox", command)), command);
				return;
			}

			case "list":
			{
				// With no mailbox word, `obdevel list` lists the inbox, the same as `obdevel
				// inbox`.
				Show(Call("list_emails", ListArguments(rest.FirstOrDefault() ?? "inbox", command)), command);
				return;
			}

			case "search":
			{
				if (rest.Count is 0)
				{
					throw new Failure("obdevel search WORDS…, like obdevel search invoice from Stripe this month", UsageExit);
				}

				// The search words are joined back into one query, so `obdevel search invoice from
				// Stripe` sends the query "invoice from Stripe".
				var arguments = new JsonObject
				{
					["query"] = string.Join(' ', rest),
					["limit"] = Limit(command),
				};

				Show(Call("search_emails", arguments), command);
				return;
			}

			case "read":
			{
				// One requires exactly one id, so both `obdevel read` and `obdevel read a b` stop
				// with the usage line and exit 2.
				Show(Call("read_email", new JsonObject { ["id"] = One(rest, "obdevel read ID") }), command);
				return;
			}

			case "thread":
			{
				Show(Call("read_thread", new JsonObject { ["id"] = One(rest, "obdevel thread ID") }), command);
				return;
			}

			case "accounts":
			{
				Show(Call("list_accounts", new JsonObject()), command);
				return;
			}

			case "folders":
			{
				var arguments = new JsonObject();
				if (command["account"] is { } account)
				{
					arguments["account"] = account;
				}

				Show(Call("list_folders", arguments), command);
				return;
			}

			case "labels":
			{
				Show(Call("list_labels", new JsonObject()), command);
				return;
			}

			case "status":
			{
				Status(command);
				return;
			}

			case "open":
			{
				Show(Call("show_email", new JsonObject { ["id"] = One(rest, "obdevel open ID") }), command);
				return;
			}

			case "archive":
			{
				// Commands that change mail pass `command` on to Call so --dry-run can stop them;
				// the read-only cases above leave it out.
				Show(Call("archive_emails", new JsonObject { ["ids"] = Ids(rest) }, command), command);
				return;
			}

			case "trash":
			{
				Show(Call("trash_emails", new JsonObject { ["ids"] = Ids(rest) }, command), command);
				return;
			}

			case "junk":
			{
				Show(Call("mark_junk", new JsonObject { ["ids"] = Ids(rest) }, command), command);
				return;
			}

			case "not-spam":
			{
				Show(Call("not_spam", new JsonObject { ["ids"] = Ids(rest) }, command), command);
				return;
			}

			case "mark":
			{
				// The first word after `mark` is the state and every later word is an id, so at
				// least two words are needed.
				if (rest.Count < 2 || rest[0] is not ("read" or "unread" or "flagged" or "unflagged"))
				{
					throw new Failure("obdevel mark read|unread|flagged|unflagged ID…", UsageExit);
				}

				Show(Call("mark_emails", new JsonObject
				{
					["as"] = rest[0],
					["ids"] = Ids(rest.Skip(1).ToList()),
				}, command), command);
				return;
			}

			case "move":
			{
				if (rest.Count < 2)
				{
					throw new Failure("obdevel move FOLDER ID…", UsageExit);
				}

				Show(Call("move_emails", new JsonObject { ["folder"] = rest[0], ["ids"] = Ids(rest.Skip(1).ToList()) }, command), command);
				return;
			}

			case "draft":
			{
				Draft(command);
				return;
			}

			case "send":
			{
				Send(command);
				return;
			}

			case "reply":
			{
				Reply(One(rest, "obdevel reply ID [--all] [--body TEXT] [--yes]"), command);
				return;
			}

			case "tools":
			{
				ShowTools(rest.FirstOrDefault(), command);
				return;
			}

			case "call":
			{
				if (rest.Count is 0)
				{
					throw new Failure("obdevel call TOOL [JSON | name=value …]. obdevel tools lists them.", UsageExit);
				}

				// The tool name goes to the server unchecked; an unknown or disabled tool comes
				// back as a JSON-RPC error, which Request explains.
				Show(Call(rest[0], ToolArguments(rest[0], rest.Skip(1).ToList()), command), command);
				return;
			}

			default:
			{
				// `obdevel inbx` finds "inbox" at distance 1 and suggests it; a word two or more
				// edits away from every command only gets the pointer to help.
				var hint = Nearest(name);
				throw new Failure($"There's no command “{name}”.{(hint is null ? " obdevel help lists them." : $" Did you mean obdevel {hint}?")}", UsageExit);
			}
		}
	}

	/// <summary>
	/// Picks the closest command name within two edits; OrderBy keeps the list's order for ties, so
	/// an earlier entry in CommandNames wins.
	/// </summary>
	private static string? Nearest(string typed) =>
		CommandNames
			.Select(name => (name, distance: Distance(typed, name)))
			.Where(p => p.distance is <= 2)
			.OrderBy(p => p.distance)
			.Select(p => p.name)
			.FirstOrDefault();

	/// <summary>
	/// Edit distance (insertions, deletions, substitutions) kept in one row: `row[j]` holds the
	/// cost for the first j letters of b, and `diagonal` keeps the previous row's value from before
	/// it was overwritten. For "mov" and "move" the last cell ends as 1.
	/// </summary>
	private static int Distance(string a, string b)
	{
		var row = Enumerable.Range(0, b.Length + 1).ToArray();

		for (var i = 1; i <= a.Length; i++)
		{
			var diagonal = row[0];
			row[0] = i;

			for (var j = 1; j <= b.Length; j++)
			{
				var above = row[j];
				row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
				diagonal = above;
			}
		}

		return row[b.Length];
	}

	//

	private static string One(List<string> words, string usage)
	{
		// Accepts exactly one word and no more; a missing or extra word stops with the given usage
		// text and exit 2.
		if (words.Count != 1)
		{
			throw new Failure(usage, UsageExit);
		}

		return words[0];
	}

	/// <summary>
	/// --limit is kept between 1 and 50 and defaults to 20: `--limit 0` sends 1, `--limit 500`
	/// sends 50, and `--limit many` sends 20.
	/// </summary>
	private static int Limit(Command command) =>
		int.TryParse(command["limit"], out var limit) ? Math.Clamp(limit, 1, 50) : 20;

	/// <summary>
	/// Optional filters are only added when given, so the tool applies its own defaults to anything
	/// left out.
	/// </summary>
	private static JsonObject ListArguments(string mailbox, Command command)
	{
		var arguments = new JsonObject { ["mailbox"] = mailbox, ["limit"] = Limit(command) };
		if (command.Has("unread"))
		{
			arguments["unread_only"] = true;
		}

		if (command["account"] is { } account)
		{
			arguments["account"] = account;
		}

		if (command["category"] is { } category)
		{
			arguments["category"] = category;
		}

		return arguments;
	}

	/// <summary>
	/// A single "-" reads the ids from standard input, one per line. ReadInput gives "" when the
	/// input is a terminal, so that case also ends in the "Give the emails' ids" usage error rather
	/// than waiting for typing.
	/// </summary>
	private static string Ids(List<string> words)
	{
		var ids = (words.Count == 1 && words[0] == "-" ? Terminal.ReadInput().Split('\n').ToList() : words)
			.Select(w => w.Trim())
			.Where(w => w.Length > 0)
			.ToList();

		if (ids.Count <= 0)
		{
			throw new Failure("Give the emails' ids, or - to read them from standard input.", UsageExit);
		}

		// The tools take ids as one comma-separated string, so `a b` is sent as "a,b".
		return string.Join(',', ids);
	}

	//
	// A long message won't fit on a command line, so without --body the text is read from standard input.
	//

	private static string Body(Command command)
	{
		// A literal backslash-n in --body becomes a line break, so `--body "Hi\nThanks"` gives two
		// lines.
		if (command["body"] is { } body)
		{
			return body.Replace("\\n", "\n");
		}

		// With no --body and an input that is a terminal, it stops at once instead of waiting for
		// typed text.
		if (Terminal.InputIsTerminal)
		{
			throw new Failure("Give the text with --body, or pipe it in: Get-Content note.txt | obdevel send …", UsageExit);
		}

		var piped = Terminal.ReadInput();
		// Piped text comes trimmed from ReadInput, so input that is only whitespace counts as no
		// text.
		return piped.Length > 0 ? piped : throw new Failure("There's no text to send.", UsageExit);
	}

	private static void Draft(Command command)
	{
		// The body is read first, so a draft with no --body and nothing piped in fails before any
		// request is made.
		var arguments = new JsonObject { ["body"] = Body(command) };

		if (command["reply-to"] is { } id)
		{
			arguments["reply_to_id"] = id;
			// --all only matters together with --reply-to; without an id to reply to, it is
			// ignored here.
			if (command.Has("all"))
			{
				arguments["reply_all"] = true;
			}
		}

		foreach (var (option, field) in new[] { ("to", "to"), ("cc", "cc"), ("subject", "subject") })
		{
			if (command[option] is { } value)
			{
				arguments[field] = value;
			}
		}

		Show(Call("draft_email", arguments, command), command);
	}

	private static void Send(Command command)
	{
		// --to must be present and non-empty; a bare `--to` at the end of the line has no value
		// and fails here too.
		if (command["to"] is not { Length: > 0 } to)
		{
			throw new Failure("obdevel send --to … --subject … [--body TEXT] [--yes]", UsageExit);
		}

		var arguments = new JsonObject
		{
			["to"] = to,
			["subject"] = command["subject"] ?? "",
			["body"] = Body(command),
		};

		foreach (var (option, field) in new[] { ("cc", "cc"), ("bcc", "bcc"), ("from", "from"), ("send-at", "send_at") })
		{
			if (command[option] is { } value)
			{
				arguments[field] = value;
			}
		}

		// The question is asked after the arguments are built, so a missing body has already
		// failed before anyone is asked.
		Confirm($"Send “{(command["subject"] is { Length: > 0 } subject ? subject : "(no subject)")}” to {to}{(command["send-at"] is { } at ? " at " + at : "")}?", command);

		Show(Call("send_email", arguments, command), command);
	}

	private static void Reply(string id, Command command)
	{
		// The body is required, as in Send; --cc and --send-at are the only extra fields a reply
		// takes.
		var arguments = new JsonObject { ["id"] = id, ["body"] = Body(command) };

		if (command.Has("all"))
		{
			arguments["reply_all"] = true;
		}

		foreach (var (option, field) in new[] { ("cc", "cc"), ("send-at", "send_at") })
		{
			if (command[option] is { } value)
			{
				arguments[field] = value;
			}
		}

		// --all also changes the question, so the person confirming sees that everyone on the
		// email will get it.
		Confirm(command.Has("all") ? "Send this reply to everyone on the email?" : "Send this reply?", command);

		Show(Call("reply_to_email", arguments, command), command);
	}

	//
	// Sending is the least reversible thing here, so it asks first, unless --yes or --dry-run.
	//

	private static void Confirm(string question, Command command)
	{
		// --dry-run skips the question too, because Call then prints the tool call without
		// sending.
		if (command.Has("yes") || command.Has("dry-run"))
		{
			return;
		}

		// CanAsk needs a console, even behind a pipe; with none, stopping with exit 2 is chosen
		// over sending unasked.
		if (!Terminal.CanAsk)
		{
			throw new Failure("Sending asks first, and there's no terminal to ask in. Add --yes to send without asking.", UsageExit);
		}

		Terminal.Write($"{question} [{"y/N"}] ");

		// Anything other than y or yes, including an empty line or nothing read at all, counts as
		// no; the default is N.
		var answer = Terminal.ReadAnswer()?.Trim().ToLowerInvariant();
		if (answer is not ("y" or "yes"))
		{
			throw new Failure("Not sent.", 1);
		}
	}

	//
	// The unread count of every Inbox, for status bars: `obdevel status` sits in a prompt.
	//

	private static void Status(Command command)
	{
		// Asks for at most 50 unread inbox emails and counts what comes back, so 50 can mean 50 or
		// more.
		var text = Call("list_emails", new JsonObject { ["mailbox"] = "inbox", ["unread_only"] = true, ["limit"] = 50 });
		var unread = Emails(JsonNode.Parse(text)!).Count;

		if (command.Has("json"))
		{
			Terminal.Line(new JsonObject { ["unread"] = unread }.ToJsonString());
		}
		else
		{
			// With 50 returned the text says "50+ unread"; with 7 it says "7 unread". The --json
			// form gives the bare count.
			Terminal.Line(unread >= 50 ? "50+ unread" : $"{unread} unread");
		}
	}

	//
	// A tool call, as an MCP client makes it. A dry run prints what would be called instead, except for the
	// tools that only read.
	//

	private static string Call(string tool, JsonObject arguments, Command? command = null)
	{
		// Only tools whose names start with list_, read_ or search_ still run in a dry run;
		// everything else, including show_email and anything given to `obdevel call`, is only
		// printed.
		if (command?.Has("dry-run") is true && !tool.StartsWith("list_") && !tool.StartsWith("read_") && !tool.StartsWith("search_"))
		{
			// The dry-run line is the tool name followed by its arguments as indented JSON.
			Terminal.Line(tool + " " + arguments.ToJsonString(Pretty));
			return "Nothing was done: it's a dry run.";
		}

		// The MCP result holds a content array; the text of each item that has a string "text" is
		// joined with line breaks, and items without one are skipped.
		var result = Request("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments });

		var content = result["content"] as JsonArray ?? new JsonArray();
		var text = string.Join("\n", content.Select(c => c?["text"]?.GetValue<string>()).OfType<string>());

		// A tool error becomes a Failure with the tool's own text and exit 1.
		if (result["isError"]?.GetValue<bool>() is true)
		{
			throw new Failure(text, 1);
		}

		return text;
	}

	private static JsonObject Request(string method, JsonObject parameters)
	{
		// This check comes first, so a CLI that is turned off reports that with exit 3 before any
		// token lookup or network call.
		if (!MCPService.IsEnabledFor(MCPService.Client.Cli))
		{
			throw new Failure("The command line is turned off. In Obdevel.email, turn on Settings → Command Line → “Let the command line use your mail”.", UnreachableExit);
		}

		// The token is read through Keychain and sent as a Bearer header with every request; a
		// missing or empty one stops with exit 3.
		var token = Keychain.Get("cli-token");
		if (string.IsNullOrEmpty(token))
		{
			throw new Failure("Couldn't read the command line's token from Credential Manager. Open Obdevel.email, then try again.", UnreachableExit);
		}

		// The request is one JSON-RPC 2.0 message with a fixed id of 1, since each run sends one
		// call and waits for its answer.
		var line = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters }.ToJsonString();

		// A null status means the app couldn't be reached at all; an HTTP error status is handled
		// below and does not cause a retry.
		var (status, body) = Send(line, token);

		//
		// Nothing answered: open the app, and wait up to twenty seconds for it.
		//

		if (status is null)
		{
			OpenObdevel();

			// 40 tries half a second apart give the app about twenty seconds to start before the
			// run gives up with exit 3.
			for (var i = 0; i < 40 && status is null; i++)
			{
				Thread.Sleep(500);
				(status, body) = Send(line, token);
			}
		}

		switch (status)
		{
			case null:
			{
				throw new Failure("Obdevel.email isn't responding. Open Obdevel.email and try again.", UnreachableExit);
			}

			case HttpStatusCode.OK:
			{
				// A 200 body that isn't a JSON object is treated as an empty response, so Call
				// then returns empty text.
				var response = JsonNode.Parse(body) as JsonObject ?? new JsonObject();

				if (response["error"] is JsonObject error)
				{
					var message = error["message"]?.GetValue<string>() ?? "Obdevel.email couldn't do that.";
					// An "Unknown tool" error gets a hint, since a tool turned off in Settings
					// looks the same as one that doesn't exist.
					throw new Failure(message.StartsWith("Unknown tool")
						? message + ". It may be turned off in Obdevel.email → Settings → Command Line; obdevel tools lists what's on."
						: message);
				}

				return response["result"] as JsonObject ?? new JsonObject();
			}

			// These statuses carry no result, so Call returns empty text for them.
			case HttpStatusCode.Accepted or HttpStatusCode.NoContent:
			{
				return new JsonObject();
			}

			default:
			{
				// Other statuses, such as a rejected token, show the body the app sent, or a
				// general message when it is empty, with exit 3.
				throw new Failure(string.IsNullOrEmpty(body) ? "Obdevel.email refused the request." : body, UnreachableExit);
			}
		}
	}

	//

	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

	/// <summary>
	/// Posts one JSON-RPC line to the MCP endpoint on the loopback address and returns the status
	/// with the full body. Any failure to connect gives (null, ""), which Request reads as "not
	/// running"; the shared client's 120-second timeout is turned into a Failure instead.
	/// </summary>
	private static (HttpStatusCode? Status, string Body) Send(string line, string token)
	{
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{MCPService.Port}/mcp")
			{
				Content = new StringContent(line, Encoding.UTF8, "application/json"),
			};

			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

			using var response = Http.Send(request);
			using var reader = new StreamReader(response.Content.ReadAsStream());
			return (response.StatusCode, reader.ReadToEnd());
		}
		catch (TaskCanceledException exception) when (exception.InnerException is TimeoutException)
		{
			// The app was reached but took longer than 120 seconds, so the request isn't sent again.
			throw new Failure("Obdevel.email took too long to answer. Try again.");
		}
		catch (Exception)
		{
			// A null status makes Request start the app and keep sending the same line until it
			// answers.
			return (null, "");
		}
	}

	//
	// Starts Obdevel.email for the command; a failure to start is told, not thrown.
	//

	private static void OpenObdevel()
	{
		try
		{
			// The shell isn't used, so the executable path is started directly with the given
			// argument.
			Process.Start(new ProcessStartInfo(StorePackage.Executable, "--opened-for-ai") { UseShellExecute = false });
			// The notice goes to standard error, so it doesn't mix into output a script reads.
			Terminal.Error("Opening Obdevel.email…");
		}
		catch (Exception exception)
		{
			// A failure here only prints a message; Request still waits and then reports that the
			// app isn't responding.
			Terminal.Error($"Couldn't open Obdevel.email: {exception.Message}");
		}
	}

	//
	// What Obdevel says it can do: `tools/list` answers as Settings allows.
	//

	private static List<JsonObject> Tools()
	{
		// Each call makes a fresh tools/list request, so the list matches what Settings allows at
		// that moment.
		var result = Request("tools/list", new JsonObject());
		return (result["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
	}

	private static void ShowTools(string? name, Command command)
	{
		// Unknown or disabled names give the same Failure, since a tool turned off in Settings is
		// left out of tools/list.
		var tools = Tools();

		if (name is not null)
		{
			var tool = tools.FirstOrDefault(t => t["name"]?.GetValue<string>() == name)
				?? throw new Failure($"There's no tool “{name}”, or it's turned off in Settings → Command Line.", 1);

			if (command.Has("json"))
			{
				Terminal.Line(tool.ToJsonString(Pretty));
				return;
			}

			Terminal.Line(Style.Bold(name) + "  " + tool["title"]?.GetValue<string>());
			Terminal.Line(tool["description"]?.GetValue<string>() ?? "");

			var schema = tool["inputSchema"] as JsonObject;
			// The names listed in the schema's "required" array are collected so each property
			// line can be marked ", required".
			var required = (schema?["required"] as JsonArray ?? new JsonArray()).Select(r => r?.GetValue<string>()).ToHashSet();

			if (schema?["properties"] is JsonObject properties && properties.Count > 0)
			{
				Terminal.Line("");
				// Properties are sorted by name, and each one prints its schema type, or "value"
				// when none is given, then its description on an indented line.
				foreach (var (key, value) in properties.OrderBy(p => p.Key))
				{
					Terminal.Line("  " + Style.Bold(key) + Style.Dim(" " + (value?["type"]?.GetValue<string>() ?? "value") + (required.Contains(key) ? ", required" : "")));
					if (value?["description"]?.GetValue<string>() is { } description)
					{
						Terminal.Line("      " + description);
					}
				}
			}

			return;
		}

		if (command.Has("json"))
		{
			// Each tool is cloned because a JsonNode that already sits in one array can't be added
			// to another.
			Terminal.Line(new JsonArray(tools.Select(t => (JsonNode?)t.DeepClone()).ToArray()).ToJsonString(Pretty));
			return;
		}

		// The names are padded to the longest one so the titles line up in a column; with no tools
		// the width is 0.
		var width = tools.Select(t => t["name"]?.GetValue<string>()?.Length ?? 0).DefaultIfEmpty(0).Max();

		foreach (var tool in tools)
		{
			Terminal.Line(Style.Bold((tool["name"]?.GetValue<string>() ?? "").PadRight(width)) + "  " + Style.Dim(tool["title"]?.GetValue<string>() ?? ""));
		}
	}

	//
	// `key=value` pairs, and one JSON object — whichever reads better where you are.
	//

	private static JsonObject ToolArguments(string tool, List<string> words)
	{
		// A single argument starting with "{" is read as a whole JSON object; invalid JSON throws
		// from the parser and ends with exit 1 in Run.
		if (words.Count == 1 && words[0].TrimStart().StartsWith('{'))
		{
			return JsonNode.Parse(words[0]) as JsonObject ?? throw new Failure("That isn't a JSON object.", UsageExit);
		}

		var arguments = new JsonObject();
		if (words.Count is 0)
		{
			return arguments;
		}

		// The tool's input schema is fetched so each value can be sent as its declared type; a
		// tool missing from the list leaves every value a string.
		var properties = Tools().FirstOrDefault(t => t["name"]?.GetValue<string>() == tool)?["inputSchema"]?["properties"] as JsonObject;

		foreach (var word in words)
		{
			var at = word.IndexOf('=');
			// A word with no "=" or an empty name, such as "=5", stops with the usage message.
			if (at <= 0)
			{
				throw new Failure("Give arguments as name=value, or one JSON object.", UsageExit);
			}

			var key = word[..at];
			var text = word[(at + 1)..];

			// With `limit=5` on an integer property the value is sent as the number 5;
			// `unread_only=yes` on a boolean becomes true, and any other word there becomes false.
			// A value that doesn't parse as its number type is sent as text.
			arguments[key] = properties?[key]?["type"]?.GetValue<string>() switch
			{
				"integer" => int.TryParse(text, out var n) ? JsonValue.Create(n) : JsonValue.Create(text),
				"number" => double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var d) ? JsonValue.Create(d) : JsonValue.Create(text),
				"boolean" => JsonValue.Create(text.ToLowerInvariant() is "true" or "yes" or "1"),
				_ => JsonValue.Create(text),
			};
		}

		return arguments;
	}

	//
	// The answer as --json, --count, --format or --ids asks for it, or else rendered for reading.
	//

	private static void Show(string text, Command command)
	{
		// Tool answers can be JSON or plain text, so a failed parse leaves value null and the text
		// is printed as it came.
		JsonNode? value = null;

		try
		{
			value = JsonNode.Parse(text);
		}
		catch (JsonException)
		{
		}

		// The options are checked in a fixed order: --json, then --count, --format and --ids, and
		// a plain rendering if none is given.
		if (command.Has("json"))
		{
			Terminal.Line(value?.ToJsonString(Pretty) ?? text);
			return;
		}

		if (value is null)
		{
			Terminal.Line(text);
			return;
		}

		if (command.Has("count"))
		{
			// An answer that holds no emails counts as 0.
			var count = Emails(value).Count;
			Terminal.Line(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
			return;
		}

		if (command["format"] is { } template)
		{
			//
			// One line per email, filled in from the template.
			//

			foreach (var email in Emails(value))
			{
				Terminal.Line(Fill(template, email));
			}

			return;
		}

		if (command.Has("ids"))
		{
			foreach (var email in Emails(value))
			{
				Terminal.Line(email["id"]?.GetValue<string>() ?? "");
			}

			return;
		}

		Terminal.Line(Render(value));
	}

	//
	// The emails inside an answer, whichever envelope they came in — and none.
	//

	private static List<JsonObject> Emails(JsonNode value) =>
		value switch
		{
			JsonArray items => items.OfType<JsonObject>().ToList(),
			JsonObject { } whole when whole["emails"] is JsonArray items => items.OfType<JsonObject>().ToList(),
			JsonObject { } whole when whole["email"] is JsonObject { } one => [one],
			_ => [],
		};

	//
	// What to print for an answer. A note is left out; a list of emails is a line each.
	//

	private static string Render(JsonNode value)
	{
		// The note is dropped from a copy, so an envelope like {"emails": [...], "note": ...} is
		// left with one key and matches the cases below.
		if (value is JsonObject whole && whole.ContainsKey("note"))
		{
			value = whole.DeepClone();
			((JsonObject)value).Remove("note");
		}

		// A bare array whose first object has both "subject" and "id" is taken to be a list of
		// emails and printed one line each.
		if (value is JsonArray array && array.FirstOrDefault() is JsonObject first && first.ContainsKey("subject") && first.ContainsKey("id"))
		{
			return string.Join("\n", array.OfType<JsonObject>().Select(EmailLine));
		}

		//
		// One email comes out in full: its headers, its text and its files. Many come out a line each, unless
		// they carry their text, in which case each is in full.
		//

		if (value is JsonObject { Count: 1 } root)
		{
			if (root["email"] is JsonObject email)
			{
				return FullEmail(email);
			}

			if (root["emails"] is JsonArray those)
			{
				if (those.Count is 0)
				{
					return Style.Dim("No emails.");
				}

				// Whether all are printed in full depends only on the first email having a "text"
				// field.
				return those.FirstOrDefault()?["text"] is null
					? string.Join("\n", those.OfType<JsonObject>().Select(EmailLine))
					: string.Join("\n\n" + Style.Dim(new string('─', 40)) + "\n\n", those.OfType<JsonObject>().Select(FullEmail));
			}
		}

		// Anything not shaped like emails is outlined; an empty array prints "None.".
		return value is JsonArray empty && empty.Count is 0 ? Style.Dim("None.") : Outline(value, 0);
	}

	/// <summary>
	/// Builds a two-line row: an unread dot or flag mark, sender, subject and date, then the id
	/// underneath.
	/// </summary>
	private static string EmailLine(JsonObject email)
	{
		var unread = email["unread"]?.GetValue<bool>() is true;
		var flagged = email["flagged"]?.GetValue<bool>() is true;
		var mark = unread ? Style.Accent("●") : flagged ? Style.Accent("⚑") : " ";

		var sender = Sender(email["from"]?.GetValue<string>() ?? "");
		var date = ShortDate(email["date"]?.GetValue<string>());

		var width = Terminal.Width;
		// At 100 columns the sender gets min(24, max(12, 25)) = 24 columns; with a 3-letter date
		// the subject gets 100 − 24 − 3 − 6 = 67. At 40 columns the sender gets 12 and the subject
		// 19.
		var from = Math.Min(24, Math.Max(12, width / 4));
		var subjectWidth = Math.Max(10, width - from - date.Length - 6);

		var subject = email["subject"]?.GetValue<string>() is { Length: > 0 } s ? s : "(no subject)";

		var who = unread ? Style.Bold(Pad(sender, from)) : Pad(sender, from);
		var what = unread ? Style.Bold(Pad(subject, subjectWidth)) : Pad(subject, subjectWidth);

		//
		// The id goes under it, greyed: cheap to have on sight, and the thing to hand to archive, not-spam,
		// read or open.
		//

		return $"{mark} {who}  {what}  {Style.Dim(date)}\n  {Style.Dim(email["id"]?.GetValue<string>() ?? "")}";
	}

	//

	private static string FullEmail(JsonObject email)
	{
		// Prints the subject in bold, then header lines with the names padded to eight characters,
		// then a blank line and the text when there is any.
		var lines = new List<string> { Style.Bold(email["subject"]?.GetValue<string>() is { Length: > 0 } s ? s : "(no subject)") };

		Header("From", email["from"]);
		Header("To", email["to"]);
		Header("Cc", email["cc"]);
		// The date is shown in local time in the current culture; a missing or unparseable date
		// leaves the Date line out.
		Header("Date", email["date"]?.GetValue<string>() is { } d && DateTimeOffset.TryParse(d, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when) ? JsonValue.Create(when.LocalDateTime.ToString("d MMM yyyy, t", System.Globalization.CultureInfo.CurrentCulture)) : null);
		Header("Labels", email["labels"]);
		Header("Files", email["attachments"]);
		Header("Id", email["id"]);

		if (email["text"]?.GetValue<string>() is { Length: > 0 } text)
		{
			lines.Add("");
			lines.Add(text);
		}

		return string.Join("\n", lines);

		void Header(string name, JsonNode? value)
		{
			if (value is null)
			{
				return;
			}

			// Arrays such as To or Labels are joined with commas, and a header whose text is empty
			// is left out.
			var text = value switch
			{
				JsonArray items => string.Join(", ", items.Select(v => v?.ToString())),
				_ => value.ToString() ?? "",
			};

			if (text.Length > 0)
			{
				lines.Add(Style.Dim(name.PadRight(8)) + text);
			}
		}
	}

	//
	// Anything else, as far as its shape goes: an object is `key: value` lines, a list is its items one per
	// line, and a list of objects is its paragraphs separated by blank lines. No braces, so a human reading
	// `obdevel call something` isn't parsing one either.
	//

	private static string Outline(JsonNode value, int indent)
	{
		// Objects print their keys in sorted order; a nested object or list goes under its key,
		// indented two more spaces.
		var space = new string(' ', indent);

		switch (value)
		{
			case JsonObject obj:
			{
				return string.Join("\n", obj.OrderBy(p => p.Key).Select(pair =>
				{
					if (IsScalar(pair.Value))
					{
						return space + Style.Dim(pair.Key + ":") + " " + Scalar(pair.Value);
					}

					if (pair.Value is JsonArray list && list.All(IsScalar))
					{
						return space + Style.Dim(pair.Key + ":") + " " + string.Join(", ", list.Select(Scalar));
					}

					return space + Style.Dim(pair.Key + ":") + "\n" + Outline(pair.Value!, indent + 2);
				}));
			}

			case JsonArray { } list:
			{
				// A list holding any object or list prints each item as its own block, with a
				// blank line between blocks.
				if (!list.All(IsScalar))
				{
					return string.Join("\n\n", list.Select(v => Outline(v!, indent)));
				}

				return string.Join("\n", list.Select(v => space + Scalar(v)));
			}

			default:
			{
				return space + Scalar(value);
			}
		}
	}

	/// <summary>
	/// Null counts as a scalar, so a null field prints on its key's line.
	/// </summary>
	private static bool IsScalar(JsonNode? value) => value is not (JsonArray or JsonObject);

	/// <summary>
	/// Null shows as an en dash, booleans as yes or no, strings without quotes, and numbers as
	/// their JSON text.
	/// </summary>
	private static string Scalar(JsonNode? value) => value switch
	{
		null => "–",

		JsonValue v when v.TryGetValue<bool>(out var flag) => flag ? "yes" : "no",
		JsonValue v when v.TryGetValue<string>(out var text) => text ?? "",

		_ => value.ToJsonString(),
	};

	//
	// The template's fields, each picked from the email by name; a list is joined with commas.
	//

	private static string Fill(string format, JsonObject email)
	{
		// Arrays are joined with commas and other values use ToString; a missing field is "".
		string Get(string key) => email[key] switch
		{
			JsonArray list => string.Join(", ", list.Select(v => v?.ToString())),
			_ => email[key]?.ToString() ?? "",
		};

		var from = Get("from");
		var address = from.Contains('<') ? from[(from.IndexOf('<') + 1)..].TrimEnd('>') : from;

		// The template's literal backslash-t is turned into a tab first, so a shell string like
		// '{when}\t{subject}' gives tab-separated columns.
		return format
			.Replace("\\t", "\t")
			.Replace("{when}", ShortDate(Get("date")))
			.Replace("{name}", Sender(from))
			.Replace("{subject}", Get("subject"))
			.Replace("{id}", Get("id"))
			.Replace("{from}", from)
			.Replace("{address}", address)
			.Replace("{to}", Get("to"))
			.Replace("{date}", Get("date"))
			.Replace("{preview}", Get("preview"))
			.Replace("{account}", Get("account"))
			.Replace("{labels}", Get("labels"))
			.Replace("{unread}", Get("unread"));
	}

	//

	private static string Sender(string text)
	{
		var lag = text.IndexOf('<');
		if (lag < 0)
		{
			return text;
		}

		var name = text[..lag].Trim().Trim('"');
		return name.Length > 0 ? name : text[(lag + 1)..].TrimEnd('>');
	}

	//
	// Today as a time, this week by day, this year by month and day, older by date.
	//

	private static string ShortDate(string? text)
	{
		// Text that is missing or doesn't parse as a date gives "", so the column is left blank.
		if (text is null || !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when))
		{
			return "";
		}

		var local = when.LocalDateTime;

		if (local.Date == DateTime.Today)
		{
			return local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
		}

		// Days less than seven days back show the weekday, like "Tue"; older dates this year show
		// like "Mar 4".
		if ((DateTime.Today - local.Date).TotalDays < 7)
		{
			return local.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture);
		}

		return local.Year != DateTime.Today.Year
			? local.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
			: local.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture);
	}

	//

	private static string Clip(string text, int width)
	{
		// Line breaks are flattened into spaces first, so one field stays on one line; "Hello
		// world" clipped to 5 gives "Hell…".
		var flat = text.Replace('\n', ' ').Replace('\r', ' ');
		return flat.Length > width ? flat[..Math.Max(1, width - 1)] + "…" : flat;
	}

	/// <summary>
	/// Clipped and then padded with spaces, so every row's column has the same width.
	/// </summary>
	private static string Pad(string text, int width) => Clip(text, width).PadRight(width);

	/// <summary>
	/// An assembly version with no build number has Build of -1, which Math.Max turns into 0; with
	/// no version at all "1.0.0" is shown.
	/// </summary>
	private static string AppVersion =>
		Assembly.GetExecutingAssembly().GetName().Version is { } version ? $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}" : "1.0.0";

	/// <summary>
	/// Used for typo suggestions and by HelpFor, which answers commands without a section of their
	/// own with the full help.
	/// </summary>
	private static readonly string[] CommandNames =
	{
		"inbox", "list", "search", "read", "thread", "accounts", "folders", "labels", "status", "open",
		"archive", "trash", "junk", "not-spam", "mark", "move", "draft", "send", "reply",
		"tools", "call", "help", "version",
	};

	/// <summary>
	/// Indented JSON that leaves non-ASCII characters and symbols like &lt; and &gt; as they are,
	/// rather than escaped, so it is easy to read.
	/// </summary>
	private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	//

	private static string HelpFor(string command) => command switch
	{
		"inbox" => """
			obdevel inbox [--unread] [--account ADDRESS] [--limit N]

			The newest emails in every Inbox, or one account's.

			  obdevel inbox --unread
			  obdevel inbox --account me@example.com --limit 5
			""",

		"list" => """
			obdevel list MAILBOX [--unread] [--account ADDRESS] [--limit N]

			The newest emails in sent, drafts, archive, flagged, spam or all.

			  obdevel list sent --limit 10
			""",

		"search" => """
			obdevel search WORDS…

			Finds emails by words in the sender, subject or text, and time words like today, this week or unread.

			  obdevel search invoice from Stripe this month
			  obdevel search newsletter --ids | obdevel archive -
			""",

		"read" => """
			obdevel read ID

			One email in full: its headers, text and files.
			""",

		"thread" => """
			obdevel thread ID

			Every email in its conversation, oldest first.
			""",

		"trash" or "junk" or "archive" or "not-spam" => $$"""
			obdevel {{command}} ID…

			Ids from obdevel inbox or obdevel search, or - to read them from standard input.

			  obdevel search newsletter --ids | obdevel {{command}} -
			""",

		"mark" => """
			obdevel mark read|unread|flagged|unflagged ID…
			""",

		"move" => """
			obdevel move FOLDER ID…

			obdevel folders lists the folders.
			""",

		"send" => """
			obdevel send --to … --subject … [--body TEXT] [--cc …] [--bcc …] [--from ADDRESS] [--send-at 2026-11-20T09:00] [--yes]

			Sends an email, with your signature. Without --body, the text is read from standard input. It asks first, unless --yes.

			  obdevel send --to ava@example.com --subject "Lunch" --body "Thursday at 1?"
			  git diff | obdevel send --to team@example.com --subject "The fix"
			""",

		"reply" => """
			obdevel reply ID [--all] [--body TEXT] [--cc …] [--send-at …] [--yes]

			Replies to an email, from the account it came to. It asks first, unless --yes.
			""",

		"draft" => """
			obdevel draft [--to …] [--cc …] [--subject …] [--reply-to ID [--all]] [--body TEXT]

			Opens a new email or a reply in Obdevel with your text, to review and send.
			""",

		"status" => """
			obdevel status [--json]

			The unread count in every Inbox.
			""",

		"tools" => """
			obdevel tools [TOOL] [--json]

			What Obdevel lets the command line do, as Settings → Command Line allows.
			""",

		"call" => """
			obdevel call TOOL [JSON | name=value …]

			  obdevel call list_emails mailbox=sent limit=5
			""",

		_ when CommandNames.Contains(command) => Help,

		_ => $"There's no command “{command}”. obdevel help lists them.",
	};

	//

	private sealed class Failure(string message, int exit = 1) : Exception(message)
	{
		/// <summary>
		/// The process exit code Run returns for this failure; it is 1 unless a caller gives
		/// another.
		/// </summary>
		public int Exit { get; } = exit;
	}

	/// <summary>
	/// The parsed command line: the plain words in order, and the options by name,
	/// case-insensitively. An option given twice keeps its last value.
	/// </summary>
	private sealed class Command
	{
		public List<string> Words { get; } = [];

		public Dictionary<string, string?> Options { get; } = new(StringComparer.OrdinalIgnoreCase);

		//
		// Options that take the next word as their value.
		//

		private static readonly HashSet<string> Valued = new(StringComparer.OrdinalIgnoreCase)
		{
			"account", "limit", "to", "cc", "bcc", "subject", "body", "from", "send-at", "reply-to", "format", "category",
		};

		/// <summary>
		/// True for an option that was given at all, even one without a value such as --unread.
		/// </summary>
		public bool Has(string name) => Options.ContainsKey(name);

		/// <summary>
		/// The option's value, or null when it wasn't given or was given without a value.
		/// </summary>
		public string? this[string name] => Options.GetValueOrDefault(name);

		public static Command Parse(IEnumerable<string> args)
		{
			var command = new Command();
			var words = args.ToList();

			for (var i = 0; i < words.Count; i++)
			{
				var word = words[i];

				// A bare "--" and a single "-" are kept as words, so "-" can stand for ids read
				// from standard input.
				if (word.StartsWith("--") && word.Length > 2)
				{
					var body = word[2..];
					string? value = null;

					var equals = body.IndexOf('=');
					// `--limit=5` splits at the "=", which also works for options outside Valued;
					// `--limit 5` takes the next word because "limit" is in Valued.
					if (equals > 0)
					{
						value = body[(equals + 1)..];
						body = body[..equals];
					}
					else if (Valued.Contains(body) && i + 1 < words.Count)
					{
						// The index moves past the value so it isn't also read as a word; a Valued
						// option at the very end is stored with a null value.
						value = words[++i];
					}

					command.Options[body] = value;
				}
				else if (word is "-h" or "/?")
				{
					command.Options["help"] = null;
				}
				else
				{
					command.Words.Add(word);
				}
			}

			return command;
		}
	}

	//
	// obdevel's own input and output, through the standard handles, or through the console's own when it
	// attaches to one. A console is written with the console API, so its Unicode survives; anything else is
	// written as UTF-8.
	//

	private static class Terminal
	{
		/// <summary>
		/// The GetStdHandle identifiers for standard input, output and error.
		/// </summary>
		private const int StdInput = -10, StdOutput = -11, StdError = -12;
		private static nint output;
		private static nint error;
		private static nint input;
		private static bool outputIsConsole;
		private static bool errorIsConsole;
		/// <summary>
		/// The console input used to read a typed answer; it stays empty when no console could be
		/// found.
		/// </summary>
		private static nint console;

		public static bool UsesColor { get; private set; }

		public static bool InputIsTerminal { get; private set; }

		//
		// A line on the real input, even behind a pipe — `git diff | obdevel send …` still wants the yes.
		//

		public static bool CanAsk => console != default || InputIsTerminal;

		//
		// The console's width, or 100 columns when there is none.
		//

		public static int Width => outputIsConsole && GetConsoleScreenBufferInfo(output, out var info)
			&& info.Window.Right - info.Window.Left > 20 ? info.Window.Right - info.Window.Left + 1 : 100;

		//

		public static void Attach()
		{
			// A GUI-subsystem process started from a shell may have no standard handles, while
			// redirected ones are still handed over.
			output = Valid(GetStdHandle(StdOutput));
			error = Valid(GetStdHandle(StdError));
			input = Valid(GetStdHandle(StdInput));

			// AttachConsole(-1) joins the parent's console and is only tried when some standard
			// handle is missing.
			var attached = (output == default || error == default || input == default) && AttachConsole(-1);

			if (attached)
			{
				//
				// Fresh handles on the console just attached to.
				//

				if (output == default)
				{
					// CONOUT$ is opened for reading and writing, shared for both, as an existing
					// device; standard error then shares this handle.
					output = Valid(CreateFile("CONOUT$", 0x80000000 | 0x40000000, 0x3, default, 0x3, 0, default));
				}

				if (error == default)
				{
					error = output;
				}

				// CONIN$ is opened whenever a console was attached, even if the input is a pipe,
				// so Confirm can still read a typed answer behind `git diff | obdevel send`.
				console = Valid(CreateFile("CONIN$", 0x80000000 | 0x40000000, 0x3, default, 0x3, 0, default));

				if (input == default)
				{
					input = console;
				}
			}
			else if (input != default && GetFileType(input) == 0x0002)
			{
				//
				// The input is a console of its own: that is where an answer is read.
				//

				console = input;
			}

			// 0x0002 is FILE_TYPE_CHAR, which a console handle reports; a pipe or file does not.
			outputIsConsole = output != default && GetFileType(output) == 0x0002;
			errorIsConsole = error != default && GetFileType(error) == 0x0002;
			InputIsTerminal = input != default && GetFileType(input) == 0x0002;

			// 0x0004 turns on virtual-terminal processing so the console reads the ANSI style
			// codes; NO_COLOR set to anything, or a failed mode change, keeps plain text.
			if (outputIsConsole && Environment.GetEnvironmentVariable("NO_COLOR") is null
				&& GetConsoleMode(output, out var mode) && SetConsoleMode(output, mode | 0x0004))
			{
				UsesColor = true;
			}
		}

		//
		// GetStdHandle answers 0 or -1 when there's no handle; both count as none.
		//

		private static nint Valid(nint handle) => handle != default && handle != new IntPtr(-1) ? handle : default;

		/// <summary>
		/// Lines end in "\n"; Put turns them into "\r\n" for a console.
		/// </summary>
		public static void Line(string text)
		{
			Write(text + "\n");
		}

		//
		// Put out at once, so a question is seen before its answer is read.
		//

		public static void Write(string text)
		{
			// Each write empties the buffer at once, so it only ever holds text for the length of
			// one call.
			Pending.Append(text);
			Flush();
		}

		public static void Error(string text)
		{
			// Pending output is written first, so messages on the two handles come out in the
			// order they were made.
			Flush();
			Put(error, errorIsConsole, (errorIsConsole && UsesColor ? $"\u001b[31mbloop:\u001b[0m {text}" : $"obdevel: {text}") + "\n");
		}

		public static void Flush()
		{
			if (Pending.Length is 0)
			{
				return;
			}

			var text = Pending.ToString();
			Pending.Clear();
			Put(output, outputIsConsole, text);
		}

		/// <summary>
		/// Output waiting to be written to the output handle; Flush empties it, and Run flushes
		/// once more at the end.
		/// </summary>
		private static readonly StringBuilder Pending = new();

		//
		// A console gets UTF-16, with every line ending in \r\n. Anything else gets UTF-8, exactly as given; a
		// failed write is let go.
		//

		private static void Put(nint handle, bool isConsole, string text)
		{
			// A missing handle means the text is dropped.
			if (handle == default)
			{
				return;
			}

			if (isConsole)
			{
				// Line endings are made "\n" first, so text that already had "\r\n" doesn't end up
				// with "\r\r\n".
				var converted = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
				WriteConsole(handle, converted, (uint)converted.Length, out _, default);
			}
			else
			{
				var data = Encoding.UTF8.GetBytes(text);
				WriteFile(handle, data, (uint)data.Length, out _, default);
			}
		}

		//

		public static string ReadInput()
		{
			// A terminal or a missing input gives "" right away, so nothing waits for typing that
			// was never meant to come.
			if (input is 0 || InputIsTerminal)
			{
				return "";
			}

			using var buffer = new MemoryStream();
			var chunk = new byte[8192];

			// Reads in 8 KB chunks until ReadFile fails or reads nothing, which is the end of a
			// pipe or file.
			while (ReadFile(input, chunk, (uint)chunk.Length, out var count, default) && count > 0)
			{
				buffer.Write(chunk, 0, (int)count);
			}

			// The input is decoded as UTF-8 with Windows line endings made "\n" and outer
			// whitespace trimmed.
			return Encoding.UTF8.GetString(buffer.ToArray()).Replace("\r\n", "\n").Trim();
		}

		//
		// One line typed at the console, or null when there's nothing to read it from.
		//

		public static string? ReadAnswer()
		{
			// The console input found in Attach comes first, so an answer can be typed even while
			// standard input is a pipe.
			var handle = console != default ? console : input;
			if (handle == default)
			{
				return null;
			}

			var buffer = new char[256];
			// Up to 256 characters are read; trimming takes off the line ending ReadConsole leaves
			// in the buffer.
			return ReadConsole(handle, buffer, (uint)buffer.Length, out var count, default) ? new string(buffer, 0, (int)count).Trim() : null;
		}

		private const uint FileTypeChar = 0x0002;

		/// <summary>
		/// Kernel32 calls for handles, console modes and raw reads and writes; the three struct
		/// types below follow the layout GetConsoleScreenBufferInfo fills in.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool AttachConsole(int processId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern nint GetStdHandle(int which);

		[DllImport("kernel32.dll")]
		private static extern uint GetFileType(nint handle);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern nint CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool WriteConsole(nint handle, string text, uint length, out uint written, nint reserved);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool ReadConsole(nint handle, [Out] char[] buffer, uint length, out uint read, nint control);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool WriteFile(nint handle, byte[] bytes, uint length, out uint written, nint overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ReadFile(nint handle, byte[] buffer, uint length, out uint read, nint overlapped);

		[DllImport("kernel32.dll")]
		private static extern bool GetConsoleMode(nint handle, out uint mode);

		[DllImport("kernel32.dll")]
		private static extern bool SetConsoleMode(nint handle, uint mode);

		[DllImport("kernel32.dll")]
		private static extern bool GetConsoleScreenBufferInfo(nint handle, out ScreenBufferInfo info);

		[StructLayout(LayoutKind.Sequential)]
		private struct Coord { public short X, Y; }

		[StructLayout(LayoutKind.Sequential)]
		private struct SmallRect { public short Left, Top, Right, Bottom; }

		[StructLayout(LayoutKind.Sequential)]
		private struct ScreenBufferInfo
		{
			public Coord Size, Cursor;
			public ushort Attributes;
			public SmallRect Window;
			public Coord MaximumWindowSize;
		}
	}

	/// <summary>
	/// ANSI SGR codes: 1 bold, 2 dim, 34 blue text; each is reset with code 0, and all of them are
	/// left out when color is off.
	/// </summary>
	private static class Style
	{
		public static string Bold(string text) => Wrap(text, "1");
		public static string Dim(string text) => Wrap(text, "2");
		public static string Accent(string text) => Wrap(text, "34");

		private static string Wrap(string text, string code) =>
			Terminal.UsesColor ? $"\u001b[{code}m{text}\u001b[0m" : text;
	}
}
