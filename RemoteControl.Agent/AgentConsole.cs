/*
 * Reads the agent's command-line options, loads an existing identity or enrolls a new one, and
 * then runs the presence client with a console wrapper until Ctrl+C cancels it. Enrollment accepts
 * only a root HTTPS server address. It takes the token from the caller, or reads it from the
 * keyboard without echo. AgentConsoleIo sends console output through a bounded channel that a
 * dedicated background thread drains, and a second thread, started by the first ReadLineAsync,
 * feeds it keys. Dispose sets a shared stopped flag that both threads poll, completes both
 * channels and resolves any waiting prompt with false.
 */
using RemoteControl.Shared;
using System.Text;
using System.Threading.Channels;
namespace RemoteControl.Agent;
internal static class AgentConsole
{
	private const string Usage = "Использование: agent [register] --server https://сервер/ [--identity путь]";

	public static Task<int> RunAsync(string[] args) => RunAsync(args, false, null);

	/// <summary>
	/// Enrolls when no identity exists yet (or "register" is given), then stays present until Ctrl+C;
	/// "register" alone only enrolls.
	/// </summary>
	public static async Task<int> RunAsync(string[] args, bool machine, string? invitation,
		Func<ConnectionOffer, CancellationToken, Task<bool>>? consent = null)
	{
		// "register" counts only as the first argument, and the option loop starts after it; an
		// unknown argument or a flag without a value prints usage and returns 2.
		bool register = args is ["register", ..];
		string? server = null;
		string path = AgentIdentityStore.DefaultPath;
		for (var i = register ? 1 : 0; i < args.Length; i++)
		{
			if (args[i] == "--server" && i + 1 < args.Length) server = args[++i];
			else if (args[i] == "--identity" && i + 1 < args.Length) path = args[++i];
			else { Console.Error.WriteLine(Usage); return 2; }
		}
		using var console = new AgentConsoleIo();
		using var stop = new CancellationTokenSource();
		// Setting e.Cancel keeps the process alive, so Ctrl+C only cancels stop and the awaited
		// work unwinds through the using disposals.
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
		LocalAgentIdentity identity;
		// An existing identity file is used as it is, so --server is only needed when enrolling.
		if (!register && File.Exists(path)) identity = AgentIdentityStore.Load(path);
		else
		{
			Uri uri;
			// The throw expression sends a missing --server down the same path as a malformed
			// address, and both exit with code 2.
			try { uri = ServerUri(server ?? throw new ArgumentException(Usage)); }
			catch (Exception ex) when (ex is ArgumentException or UriFormatException) { Console.Error.WriteLine(ex.Message); return 2; }
			if (invitation is null) Console.Write("Токен регистрации: ");
			var token = invitation ?? ReadToken();
			if (token.Length == 0) { Console.Error.WriteLine("Токен регистрации не введён."); return 2; }
			var enrolled = await AgentPresenceClient.EnrollAsync(path, uri, token, machine, stop.Token);
			if (enrolled is null) { Console.Error.WriteLine("Сервер не принял токен регистрации."); return 3; }
			identity = enrolled;
			Console.WriteLine($"Компьютер зарегистрирован: устройство {identity.DeviceId:D}.");
			// Exit codes are 2 for bad input, 3 for a rejected token and 0 after a register-only
			// run.
			if (register) return 0;
		}
		using FileStream _ = AgentIdentityLock.Acquire(identity);
		return await AgentPresenceClient.RunAsync(identity, stop.Token, console, null, new AgentUpdateGate(), consent, null, null);
	}

	private static Uri ServerUri(string value)
	{
		var uri = new Uri(value, UriKind.Absolute);
		if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
		{
			throw new ArgumentException("Нужен корневой HTTPS-адрес без секретов и параметров.");
		}
		return uri;
	}

	private static string ReadToken()
	{
		// Redirected input is read as a plain line; otherwise keys are intercepted so the token is
		// never echoed.
		if (Console.IsInputRedirected)
		{
			return Console.ReadLine() ?? string.Empty;
		}
		var token = new StringBuilder();
		while (true)
		{
			var key = Console.ReadKey(intercept: true);
			if (key.Key == ConsoleKey.Enter)
			{
				Console.WriteLine();
				return token.ToString();
			}
			if (key.Key == ConsoleKey.Backspace && token.Length > 0)
			{
				// Backspace on an empty buffer does nothing, control characters are ignored, and
				// typing stops adding characters at 44 while Enter still finishes the token.
				token.Length--;
			}
			else if (!char.IsControl(key.KeyChar) && token.Length < 44)
			{
				token.Append(key.KeyChar);
			}
		}
	}
}
internal sealed class AgentConsoleIo : IDisposable
{
	internal const int Capacity = 64;
	private readonly Action<string, bool> write;
	private readonly Func<ConsoleKeyInfo?> read;
	/// <summary>
	/// Writers use TryWrite, so with Wait mode a full queue of 64 rejects the message at once
	/// instead of blocking the caller.
	/// </summary>
	private readonly Channel<Message> output = Channel.CreateBounded<Message>(new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.Wait, SingleReader = false, AllowSynchronousContinuations = false });
	private readonly Channel<ConsoleKeyInfo> input = Channel.CreateBounded<ConsoleKeyInfo>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false });
	private readonly SemaphoreSlim reader = new(1, 1);
	private int stopped;
	private int inputStarted;
	/// <summary>
	/// Holds the Printed completion of the message being written, so Dispose can resolve it if it
	/// runs mid-write.
	/// </summary>
	private TaskCompletionSource<bool>? activePrompt;
	private long dropped;
	internal long Dropped => Interlocked.Read(in dropped);
	internal int Queued => output.Reader.Count;
	public bool Interactive { get; }
	public AgentConsoleIo(Action<string, bool>? write = null, Func<ConsoleKeyInfo?>? read = null, bool? interactive = null)
	{
		this.write = write ?? ((text, error) =>
		{
			if (error)
			{
				Console.Error.WriteLine(text);
			}
			else
			{
				Console.WriteLine(text);
			}
		});
		this.read = read ?? (() => Console.KeyAvailable ? Console.ReadKey(intercept: true) : null);
		Interactive = interactive ?? Environment.UserInteractive && !Console.IsInputRedirected && !Console.IsOutputRedirected;
		new Thread(DrainOutput) { IsBackground = true, Name = "DeskX console output" }.Start();
	}
	private sealed record Message(string Text, bool Error, TaskCompletionSource<bool>? Printed, CancellationToken Cancellation);
	public bool WriteLine(string text, bool error = false) => Enqueue(new Message(text, error, null, CancellationToken.None));
	private bool Enqueue(Message message)
	{
		// Text over 2048 characters, anything after Dispose and anything that meets a full queue
		// is counted in dropped and returns false.
		if (message.Text.Length > 2048 || Volatile.Read(in stopped) != 0 || !output.Writer.TryWrite(message))
		{
			Interlocked.Increment(ref dropped);
			return false;
		}
		return true;
	}
	public async Task<bool> PromptAsync(string text, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		// Clears keys typed earlier so they cannot answer this prompt.
		DiscardInput();
		var printed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (!Enqueue(new Message(text, false, printed, ct)))
		{
			return false;
		}
		// Returns true only when the text was written before a stop; cancellation throws instead.
		return await printed.Task.WaitAsync(ct).ConfigureAwait(false);
	}
	private void DrainOutput()
	{
		try
		{
			while (Volatile.Read(in stopped) == 0)
			{
				Message message;
				try
				{
					// Blocks this dedicated thread synchronously; ChannelClosedException arrives
					// once Dispose completes the writer and the queue is empty.
					message = output.Reader.ReadAsync().AsTask().GetAwaiter().GetResult();
				}
				catch (ChannelClosedException)
				{
					return;
				}
				// A message whose token was canceled while it waited is skipped and reported as
				// not printed.
				if (message.Cancellation.IsCancellationRequested || Volatile.Read(in stopped) != 0)
				{
					message.Printed?.TrySetResult(false);
					continue;
				}
				Volatile.Write(ref activePrompt, message.Printed);
				try
				{
					write(message.Text, message.Error);
					message.Printed?.TrySetResult(Volatile.Read(in stopped) == 0);
				}
				catch (Exception ex) when (ex is IOException or InvalidOperationException)
				{
					message.Printed?.TrySetResult(false);
					// A failed write disposes the whole console, which stops both threads.
					Dispose();
					return;
				}
				finally
				{
					Volatile.Write(ref activePrompt, null);
				}
			}
		}
		finally
		{
			ClearOutput();
		}
	}
	private void ReadInput()
	{
		try
		{
			while (Volatile.Read(in stopped) == 0)
			{
				var key = read();
				if (Volatile.Read(in stopped) != 0)
				{
					return;
				}
				// TryWrite fails once 256 keys are unread; the channel is then completed with an
				// error, so a pending ReadLineAsync throws instead of silently losing keys.
				if (key is { } nativeKey && !input.Writer.TryWrite(nativeKey))
				{
					input.Writer.TryComplete(new IOException("Переполнение консольного ввода; согласие отклонено."));
					return;
				}
				if (key is null)
				{
					// read returns null when no key is ready, so the loop polls every 50 ms.
					Thread.Sleep(50);
				}
			}
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException)
		{
			input.Writer.TryComplete(new IOException("Консольный ввод недоступен."));
		}
		finally
		{
			// After an error completion this second TryComplete does nothing, so the stored error
			// is kept.
			input.Writer.TryComplete();
		}
	}
	public async Task<string> ReadLineAsync(CancellationToken ct)
	{
		// The semaphore allows only one line reader at a time, which the SingleReader input
		// channel requires.
		await reader.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			if (Interlocked.Exchange(ref inputStarted, 1) == 0)
			{
				new Thread(ReadInput) { IsBackground = true, Name = "DeskX console input" }.Start();
			}
			var text = new StringBuilder(128);
			while (true)
			{
				// Once input is completed, this throws, either ChannelClosedException or the
				// stored IOException.
				var key = await input.Reader.ReadAsync(ct).ConfigureAwait(false);
				if (key.Key == ConsoleKey.Enter)
				{
					return text.ToString();
				}
				if (key.Key == ConsoleKey.Backspace && text.Length > 0)
				{
					text.Length--;
				}
				else if (!char.IsControl(key.KeyChar) && text.Length < 128)
				{
					text.Append(key.KeyChar);
				}
			}
		}
		finally
		{
			reader.Release();
		}
	}
	private void ClearOutput()
	{
		while (output.Reader.TryRead(out var queued))
		{
			queued.Printed?.TrySetResult(false);
		}
	}
	public void DiscardInput()
	{
		var discarded = 0;
		// Stops after 256 reads, the input capacity, so a busy input thread cannot keep this loop
		// running.
		while (discarded < 256 && input.Reader.TryRead(out _))
		{
			discarded++;
		}
	}
	public void Dispose()
	{
		// Exchange makes a second Dispose, for example from the output thread after a write
		// failure, return at once.
		if (Interlocked.Exchange(ref stopped, 1) != 0)
		{
			return;
		}
		output.Writer.TryComplete();
		input.Writer.TryComplete();
		ClearOutput();
		// Releases a PromptAsync waiting on a message that is being written right now.
		Volatile.Read(in activePrompt)?.TrySetResult(false);
	}
}
