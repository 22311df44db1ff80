/*
 * Drives the promo-reward form. The constructor applies default rules and restores the last
 * character name. Once the window is loaded, it fetches the server config and, if a saved claim is
 * under three days old, that claim's status. Submitting checks the three link boxes and the name,
 * sends a claim through PromoClient, saves the claim id and key, then polls status every 2.5
 * seconds for up to 60 seconds. The _busy and _configLoaded flags gate the submit button. The
 * single CancellationTokenSource, cancelled on Closed, ends every pending request and delay.
 * ShowReply maps the server's state and codes onto the per-link notes, the name note and the
 * status panel.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MibeRen.Services;

namespace MibeRen;

public partial class PromoRewardWindow
{
    private static readonly Brush Good = new SolidColorBrush(Color.FromRgb(154, 203, 186));
    private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(232, 160, 145));
    private static readonly Brush Plain = new SolidColorBrush(Color.FromRgb(216, 229, 225));
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(232, 211, 168));

    private readonly PromoClient _client = new();
    /// <summary>
    /// Every server call and polling delay uses this token. When it is cancelled, each cancellation
    /// path returns without updating the form.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts from defaults so the rule texts show before the server answers. ApplyConfig replaces
    /// it.
    /// </summary>
    private PromoConfigReply _config = PromoConfigReply.Default();
    /// <summary>
    /// Set only after a successful config fetch. Submission is refused until then, even though the
    /// default config may report Open.
    /// </summary>
    private bool _configLoaded;
    /// <summary>
    /// True while a claim is being sent or followed. ApplyConfig reads it, so a config refresh
    /// cannot re-enable the button mid-submit.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Each access builds a new array. Index i of Boxes, Labels and Notes refers to the same link
    /// slot, which the server numbers i+1.
    /// </summary>
    private TextBox[] Boxes => new[] { Link1Box, Link2Box, Link3Box };

    private TextBlock[] Labels => new[] { Link1Label, Link2Label, Link3Label };

    private TextBlock[] Notes => new[] { Link1Note, Link2Note, Link3Note };

    public PromoRewardWindow()
    {
        InitializeComponent();
        ApplyConfig(_config);

        var last = PromoLastClaim.Load();
        NameBox.Text = last.Name;

        Loaded += async (_, _) => await LoadAsync(last);
        Closed += (_, _) => _cts.Cancel();

        LauncherWindowChrome.Apply(this);
    }

    // ---------- 초기 로드 ----------

    internal void ApplyConfig(PromoConfigReply config)
    {
        _config = config;
        for (var i = 0; i < 3; i++)
        {
            Labels[i].Text = "홍보 주소 " + (i + 1);
            Boxes[i].Tag = "홍보글 주소 붙여 넣기";
            Boxes[i].IsEnabled = true;
        }
        RuleLinksRun.Text = "서로 다른 홍보글 주소 3개를 넣어 주세요. 같은 글은 한 번만 인정됩니다.";

        var every = Math.Max(1, config.ContractEvery);
        RuleCoinRun.Text = "등록하면 홍보 코인 1개를 게임 우편으로 보내 드립니다(보통 몇 분 안에 도착).";
        RuleContractRun.Text = every + "·" + (every * 2) + "·" + (every * 3) + "…회차에는 코인 대신 전설 변신 계약서 1장을 보내 드립니다.";
        RuleDailyRun.Text = "하루 한 번 받을 수 있고(아침 " + config.ResetHour + "시 초기화), 회차는 같은 계정의 캐릭터를 모두 합쳐 셉니다.";

        if (!config.Open)
        {
            ClosedBanner.Visibility = Visibility.Visible;
            ClosedText.Text = config.Message.Length > 0
                ? config.Message
                : "지금은 홍보 보상 신청을 받지 않습니다. 공지를 확인해 주세요.";
        }
        else
        {
            ClosedBanner.Visibility = Visibility.Collapsed;
        }

        SubmitButton.IsEnabled = config.Open && !_busy;
    }

    /// <summary>
    /// Runs on Loaded. If the config fetch fails for any reason other than cancellation, submit
    /// stays disabled, because nothing retries. Cancellation returns quietly.
    /// </summary>
    private async Task LoadAsync(PromoLastClaim last)
    {
        try
        {
            var config = await _client.ConfigAsync(_cts.Token);
            _configLoaded = true;
            ApplyConfig(config);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            _configLoaded = false;
            SubmitButton.IsEnabled = false;
            ShowStatus("홍보 보상 서버에 연결하지 못했습니다. 인터넷 연결을 확인하고 창을 다시 열어 주세요.", Bad);
            return;
        }

        // 지난 신청 상태를 이어서 보여 줍니다.
        if (last.Claim.Length == 32
            && last.Key.Length == 32
            && DateTime.UtcNow - last.SubmittedUtc < TimeSpan.FromDays(3))
        {
            // Only a saved claim with a 32-character id and key, submitted less than three days
            // ago, is looked up. Any failure here is ignored, so the form stays usable.
            try
            {
                var reply = await _client.StatusAsync(last.Claim, last.Key, _cts.Token);
                if (reply.Ok)
                    ShowLast(reply, last.SubmittedUtc);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// A reply counts as registered only in the ACCEPTED or SENT state with a positive Seq.
    /// Otherwise the name and server message are shown. The saved UTC time is shown in local time.
    /// </summary>
    private void ShowLast(PromoReplyDto reply, DateTime submittedUtc)
    {
        var when = submittedUtc.ToLocalTime().ToString("M월 d일 HH:mm");
        var counted = reply.State is "ACCEPTED" or "SENT" && reply.Seq > 0;
        LastClaimText.Text = "지난 신청(" + when + "): " + (counted
            ? Registered(reply)
            : reply.Name + " · " + reply.Message);
        LastClaimText.Visibility = Visibility.Visible;
    }

    // ---------- 신청 ----------

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts like a submit click only while the button is enabled, and the button state
        // already reflects _busy and the config.
        if (e.Key != Key.Enter || !SubmitButton.IsEnabled)
            return;
        e.Handled = true;
        SubmitButton_Click(SubmitButton, new RoutedEventArgs());
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // This guard also covers calls from the Enter handler and double clicks.
        if (_busy || !_configLoaded || !_config.Open)
            return;

        ClearNotes();
        var links = Boxes.Select(b => b.Text.Trim()).ToList();
        var name = NameBox.Text.Trim();
        var empty = false;
        // Every empty field is flagged before returning, rather than stopping at the first one.
        for (var i = 0; i < 3; i++)
        {
            if (links[i].Length == 0)
            {
                SetNote(Notes[i], "주소를 넣어 주세요.", Bad);
                empty = true;
            }
        }
        if (name.Length == 0)
        {
            SetNote(NameNote, "보상을 받을 캐릭터 이름을 넣어 주세요.", Bad);
            empty = true;
        }
        if (empty)
        {
            ShowStatus("빈 칸을 채워 주세요.", Bad);
            return;
        }

        // _busy is set before the first await, so a second click during the request returns at the
        // guard.
        _busy = true;
        SubmitButton.IsEnabled = false;
        ShowStatus("등록하는 중입니다…", Plain, working: true);

        PromoReplyDto first;
        try
        {
            first = await _client.ClaimAsync(name, links, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the window is closing, so _busy stays set and nothing else is
            // updated.
            return;
        }
        catch (Exception)
        {
            _busy = false;
            SubmitButton.IsEnabled = _config.Open;
            ShowStatus("홍보 보상 서버에 연결하지 못했습니다. 잠시 후 다시 눌러 주세요.", Bad);
            return;
        }

        ShowReply(first);
        // ShowReply has already shown a rejected reply's notes. The form is unlocked with the
        // boxes kept so they can be corrected.
        if (!first.Ok)
        {
            _busy = false;
            SubmitButton.IsEnabled = _config.Open;
            return;
        }

        // Saving the claim id and key lets a later window resume through LoadAsync.
        new PromoLastClaim
        {
            Claim = first.Claim,
            Key = first.Key,
            Name = first.Name,
            SubmittedUtc = DateTime.UtcNow
        }.Save();

        // 접수가 끝났으니 입력 칸을 비웁니다(처리 결과는 접수 번호로 계속 확인합니다).
        foreach (var box in Boxes)
            box.Text = "";
        ClearNotes();

        await FollowAsync(first);

        // _busy is cleared only after following ends, so no new claim starts while the previous
        // one is being polled.
        _busy = false;
        SubmitButton.IsEnabled = _config.Open;
    }

    /// <summary>처리 결과가 나올 때까지 잠시 동안 접수 번호로 조회합니다.</summary>
    private async Task FollowAsync(PromoReplyDto first)
    {
        // Polls every 2.5 seconds until a reply is Final or 60 seconds pass, which is at most
        // about 24 requests. Replies that are not Ok are skipped, and the previous state is kept.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var current = first;
        while (!current.Final && DateTime.UtcNow < deadline)
        {
            try
            {
                await Task.Delay(2500, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // Always queries with the first reply's claim and key. Polled replies only replace
                // current for display and for the loop test.
                var polled = await _client.StatusAsync(first.Claim, first.Key, _cts.Token);
                if (!polled.Ok)
                    continue;
                current = polled;
                ShowReply(current);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // 조회만 실패한 경우입니다. 다음 차례에 다시 조회합니다.
            }
        }

        // If the deadline passes without a final reply, the status says delivery will follow and
        // that reopening the window shows the result.
        if (!current.Final)
        {
            ShowStatus("접수는 끝났습니다. 몇 분 안에 우편으로 도착합니다. 창을 닫아도 됩니다.",
                Plain, "다음에 이 창을 열면 결과를 다시 보여 드립니다.");
        }
    }

    // ---------- 화면 표시 ----------

    internal void ShowReply(PromoReplyDto reply)
    {
        // Slots are numbered from 1, and any slot outside 1 to 3 is ignored.
        foreach (var slot in reply.Links)
        {
            var index = slot.Slot - 1;
            if (index < 0 || index >= 3)
                continue;
            if (slot.Ok)
                SetNote(Notes[index], SlotOk(slot), Good);
            else
                SetNote(Notes[index], slot.Message, Bad);
        }

        if (reply.Code == "BAD_NAME" || reply.Code == "DAILY_NAME")
            SetNote(NameNote, reply.Message, Bad);

        // State takes precedence. Code is used only when State is empty.
        var state = reply.State.Length > 0 ? reply.State : reply.Code;
        switch (state)
        {
            case "WAITING":
                ShowStatus("접수했습니다. 캐릭터를 확인하고 있습니다…", Plain, working: true);
                break;
            case "ACCEPTED":
                ShowStatus(Registered(reply), Good,
                    "게임 우편함으로 보내는 중입니다… " + Progress(reply), working: true);
                break;
            case "SENT":
                ShowStatus(Registered(reply), Good,
                    "게임 우편함을 확인해 주세요. " + Progress(reply));
                break;
            case "SEND_FAILED":
                ShowStatus(reply.Message, Gold,
                    "홍보 " + reply.Seq + "회차로 기록되었습니다.");
                break;
            case "REJECTED":
            case "EXPIRED":
                // NO_CHARACTER also adds a hint that the posts can be registered again. Both
                // NO_CHARACTER and DAILY_ACCOUNT mark the name field.
                ShowStatus(reply.Message, Bad,
                    reply.Code == "NO_CHARACTER" ? "쓴 홍보글은 다시 등록할 수 있습니다." : null);
                if (reply.Code == "NO_CHARACTER" || reply.Code == "DAILY_ACCOUNT")
                    SetNote(NameNote, reply.Message, Bad);
                break;
            default:
                ShowStatus(reply.Message.Length > 0 ? reply.Message : "등록하지 못했습니다.",
                    reply.Ok ? Plain : Bad);
                break;
        }
    }

    internal static string SlotOk(PromoSlotReply slot)
    {
        // Host is preferred over Site. The post number is added only when positive, with thousands
        // separators, so Post 12345 shows as 12,345.
        var site = slot.Host.Length > 0 ? slot.Host : slot.Site;
        return "확인 · " + site + (slot.Post > 0 ? " 글 번호 " + slot.Post.ToString("N0") : "");
    }

    private static string Registered(PromoReplyDto reply)
    {
        return reply.Name + " 님, 홍보 " + reply.Seq + "회차 등록 완료! "
            + (reply.Contract ? "전설 변신 계약서가 지급됩니다." : "홍보 코인이 지급됩니다.");
    }

    private string Progress(PromoReplyDto reply)
    {
        if (reply.Seq <= 0)
            return "";
        var every = Math.Max(1, _config.ContractEvery);
        // Finds the next multiple of ContractEvery strictly above Seq. With every set to 5, Seq 7
        // gives 10 with 3 left, and Seq 10 gives 15 with 5 left.
        var next = (reply.Seq / every + 1) * every;
        return "다음 전설 변신 계약서는 " + next + "회차입니다(" + (next - reply.Seq) + "회 남음).";
    }

    private void ShowStatus(string text, Brush color, string? detail = null, bool working = false)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusText.Text = text;
        StatusText.Foreground = color;
        StatusDetail.Text = detail ?? "";
        // The detail line is hidden when detail is null or empty. The progress indicator shows
        // only when working is set.
        StatusDetail.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetNote(TextBlock note, string text, Brush color)
    {
        note.Text = text;
        note.Foreground = color;
        // Empty text hides the note, which is how ClearNotes resets every slot note and the name
        // note.
        note.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearNotes()
    {
        foreach (var note in Notes)
            SetNote(note, "", Plain);
        SetNote(NameNote, "", Plain);
    }

    /// <summary>
    /// Fills up to three link boxes and the name, ignoring extra links, then clears the notes. It
    /// does not submit.
    /// </summary>
    internal void QaFill(string[] links, string name)
    {
        for (var i = 0; i < 3 && i < links.Length; i++)
            Boxes[i].Text = links[i];
        NameBox.Text = name;
        ClearNotes();
    }
}
