/*
 * Shows a modal consent window for a connection offer on the owner's dispatcher thread and reports
 * whether the user granted access. Ask checks cancellation and the offer deadline before showing
 * the window, when Yes is clicked and again after the window closes, so it returns true only if
 * all three checks pass. CreatePrompt builds the window, while FileDescription and Sanitized shape
 * the text it shows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RemoteControl.Shared;
using System.Windows;
using RemoteControl.Updates;
using System.Windows.Controls;
using System.Windows.Interop;
using WpfApplication = System.Windows.Application;

namespace RemoteControl.Agent;

/// <summary>Показывает пользователю согласие на один классический или сервисный сеанс; диалог живёт только на время ожидания.</summary>
internal static class AgentConsentDialog
{
    /// <summary>
    /// Yields the file-access note only when file transport is on and the profile is a screen
    /// profile other than ScreenServiceV1; otherwise it yields an empty string, which adds nothing
    /// to the profile text.
    /// </summary>
    internal static string FileDescription(ConnectionOffer offer) =>
        offer.FileTransport && offer.Profile != "ScreenServiceV1" && ConnectionProtocol.IsScreenProfile(offer.Profile) ? ". Файловый менеджер и передача файлов — в пределах прав сеанса и Windows" : "";

    internal static Window CreatePrompt(Window owner)
    {
        // Only a visible, non-minimized owner becomes Owner and the centering target; otherwise
        // the prompt has no owner and centers on the screen.
        var hasVisibleOwner = owner.IsVisible && owner.WindowState != WindowState.Minimized;
        return new Window
        {
            Title = "DeskX — разрешение на один сеанс",
            Owner = hasVisibleOwner ? owner : null,
            Width = 470,
            Height = 330,
            ShowInTaskbar = true,
            ShowActivated = true,
            Topmost = true,
            WindowStartupLocation = hasVisibleOwner ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
    }

    public static async Task<bool> Ask(Window owner, ConnectionOffer offer, CancellationToken ct)
    {
        // Returns false without creating a window if the token is already cancelled or the
        // deadline has passed.
        if (ct.IsCancellationRequested || offer.DeadlineUtc <= DateTimeOffset.UtcNow) return false;
        var accepted = false;
        await owner.Dispatcher.InvokeAsync(() =>
        {
            // Any profile not matched here, including unknown ones, falls back to the
            // diagnostics-only text.
            var profile = offer.Profile == "ScreenControlV2" ? "Просмотр экрана, мышь и клавиатура" :
                offer.Profile == "ScreenControlV1" ? "Просмотр экрана и мышь (без клавиатуры)" :
                offer.Profile == "ScreenViewV1" ? "Только просмотр экрана" : "Только диагностика, без просмотра и управления";
            profile += FileDescription(offer);
            var prompt = CreatePrompt(owner);
            var panel=new StackPanel { Margin=new System.Windows.Thickness(20) }; prompt.Content=panel;
            panel.Children.Add(new TextBlock { Text=$"{Sanitized(offer.OrganizationName)} / {Sanitized(offer.OperatorName)}\n{profile}.\nДоступ только до завершения этого сеанса.", TextWrapping=TextWrapping.Wrap });
            if (offer.SessionExpiresUtc is { } until) panel.Children.Add(new TextBlock { Text=$"Доступ — до {until.ToLocalTime():HH:mm}. Вы можете завершить его в любой момент. Продление требует нового подтверждения.", TextWrapping=TextWrapping.Wrap, Margin=new System.Windows.Thickness(0,10,0,0) });
            var yes=new Button { Content="Разрешить один раз", Margin=new System.Windows.Thickness(0,20,0,8) }; panel.Children.Add(yes);
            var no=new Button { Content="Отказать", IsCancel=true, IsDefault=true }; panel.Children.Add(no);
            // Focus starts on the deny button, and the taskbar flash happens only while the
            // owner's opacity is above zero.
            prompt.Loaded += (_,_) => { no.Focus(); if (owner.Opacity > 0) DesktopWindowAttention.Flash(new WindowInteropHelper(prompt).Handle); };
            // A click counts as consent only if the token is not cancelled and the deadline has
            // not passed at that moment.
            yes.Click += (_,_) => { accepted=!ct.IsCancellationRequested && offer.DeadlineUtc>DateTimeOffset.UtcNow; prompt.Close(); };
            no.Click += (_,_) => prompt.Close();
            // Cancellation closes the prompt through its dispatcher, which ends ShowDialog, and
            // the registration is disposed when this callback returns.
            using var registration=ct.Register(() => prompt.Dispatcher.BeginInvoke(new Action(prompt.Close)));
            if (!ct.IsCancellationRequested) prompt.ShowDialog();
        });
        // Checks the token and deadline again, so cancellation that arrives after the click still
        // yields false.
        return accepted && !ct.IsCancellationRequested && offer.DeadlineUtc > DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Removes control characters, including line breaks, and then keeps at most 200 characters, so
    /// "A\nB" becomes "AB".
    /// </summary>
    internal static string Sanitized(string text) => new(text.Where(c => !char.IsControl(c)).Take(200).ToArray());
}
