/*
 * Asks the console user to consent to an incoming connection offer, and later watches the console
 * for the command that ends an active session. Consent explains the requested profile, requires
 * YES or NO followed by the full session id, and is refused on a non-interactive console, IO
 * failure or expired deadline.
 */
using RemoteControl.Shared;

namespace RemoteControl.Agent;

internal static class DiagnosticConsole
{
    /// <summary>
    /// Drops control characters and caps the text at 200 characters, so server-supplied names add
    /// no line breaks or terminal codes to the prompt.
    /// </summary>
    private static string Safe(string text) => new(text.Where(c => !char.IsControl(c)).Take(200).ToArray());

    public static async Task<bool> ConsentAsync(AgentConsoleIo console, ConnectionOffer offer, CancellationToken ct)
    {
        if (!console.Interactive) return false;
        // Any profile not listed gets the diagnostic-only text.
        string mode = offer.Profile == "ScreenControlV2"
            ? "Запрашивается ПРОСМОТР ЭКРАНА И УПРАВЛЕНИЕ МЫШЬЮ И КЛАВИАТУРОЙ, включая удержание и перетаскивание. Без постоянного доступа. Новое согласие только на этот сеанс."
            : offer.Profile == "ScreenControlV1"
            ? "Запрашивается ПРОСМОТР ЭКРАНА И УПРАВЛЕНИЕ МЫШЬЮ: перемещение, щелчки и колесо. Без клавиатуры/удержания/постоянного доступа. Согласие только на этот сеанс."
            : offer.Profile == "ScreenViewV1"
            ? "Запрашивается ПРОСМОТР ЭКРАНА. Без управления мышью/клавиатурой. Согласие только на этот сеанс."
            : "Разрешается только диагностический сеанс БЕЗ просмотра экрана и управления.";
        try
        {
            if (offer.SessionExpiresUtc is { } expires)
                mode += $" Продолжительный тестовый сеанс: до {expires.ToLocalTime():HH:mm}, максимум 65 минут. Его можно завершить в любой момент.";
            // A false result from PromptAsync counts as refusal.
            if (!await console.PromptAsync(
                $"DorlaDex: запрос {offer.SessionId:D}. Организация: {Safe(offer.OrganizationName)}. Пользователь: {Safe(offer.OperatorName)}.\n{mode}\n" +
                $"Разрешить: YES {offer.SessionId:D}   Отказать: NO {offer.SessionId:D}", ct)) return false;
            while (true)
            {
                string? answer = await console.ReadLineAsync(ct);
                // Even an exact YES is refused if the offer's DeadlineUtc passed while the user
                // was answering.
                if (answer == $"YES {offer.SessionId:D}") return offer.DeadlineUtc > DateTimeOffset.UtcNow;
                if (answer == $"NO {offer.SessionId:D}") return false;
                // Any other line, including a YES for a different session id, is rejected and
                // reading continues.
                console.WriteLine("Ответ не принят. Нужны YES/NO и полный идентификатор текущего запроса.", false);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { return false; }
    }

    public static async Task WatchEndAsync(AgentConsoleIo console, Func<CancellationToken, Task> end, Guid sessionId, string profile, CancellationToken ct)
    {
        if (!console.Interactive) return;
        // Input typed before the session became active is discarded so it cannot count as END.
        console.DiscardInput();
        console.WriteLine($"DorlaDex: {profile} Active; для завершения введите END {sessionId:D}. Ctrl+C завершает Agent.", false);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (await console.ReadLineAsync(ct) == $"END {sessionId:D}")
                {
                    // Cancellation, IO and invalid-operation errors from reading or from end
                    // finish the watch quietly.
                    await end(ct);
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException) { }
    }
}
