/*
 * Plays one character's idle animation at a time, reading profiles from a packaged JSON manifest.
 * Start loads and shuffles the profiles once after Loaded. ShowProfile sets the captions, gets
 * cropped frames through a per-file cache and starts a DispatcherTimer whose ticks step through
 * the frames. After LoopsPerProfile full passes, the tick handler moves to the next profile in the
 * shuffled order, and TransitionTo fades the stage out before ShowProfile fades it back in. The
 * _transitioning flag blocks ticks and further transitions during the fade-out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MetalLauncher;

/// <summary>
/// Character showcase stage.
///
/// Reads the packaged previews manifest, crops each profile's idle strip into
/// frames once (then only swaps the Image source on each tick), and cycles
/// profiles in a shuffled order: every profile plays a few loops of its idle
/// animation, then the next character appears with a fade transition. The
/// reroll button switches to a random different character immediately.
/// </summary>
public partial class ProfileShowcase : UserControl
{
    private sealed record Manifest(int Version, List<Profile> Profiles);
    private sealed record Profile(int Id, string Ck, string Name, string? Set,
        Dictionary<string, AnimStrip> Anims);
    /// <summary>
    /// W and H are one frame's size: frames lie side by side in File, so frame i starts at x = i *
    /// W.
    /// </summary>
    private sealed record AnimStrip(string File, int Frames, int W, int H, int FrameMs);

    private const string Anim = "idle";
    private const int LoopsPerProfile = 4;
    private const double MaxScale = 1.2;

    /// <summary>
    /// Steps frames on the UI thread, and its interval is reset from each shown profile's FrameMs.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    private readonly Random _random = new();
    private List<Profile> _profiles = new();
    private List<int> _order = new();
    private int _orderPos;
    private Profile? _current;
    private ImageSource[] _frames = [];
    private int _frame;
    private int _loops;
    private bool _transitioning;
    private readonly Dictionary<string, ImageSource[]> _stripCache = new();

    public ProfileShowcase()
    {
        InitializeComponent();
        _timer.Tick += Timer_Tick;
        Loaded += (_, _) => Start();
        // Before the first profile is shown, visibility is ignored; after that, hiding stops frame
        // updates and showing resumes them.
        IsVisibleChanged += (_, e) =>
        {
            if (_current is null) return;
            if ((bool)e.NewValue) _timer.Start(); else _timer.Stop();
        };
    }

    /// <summary>Sets translatable captions (window-owned strings).</summary>
    public void SetTexts(string caption, string rerollTip)
    {
        CaptionText.Text = caption;
        RerollBtn.ToolTip = rerollTip;
    }

    private void Start()
    {
        // Returns if profiles are already loaded, so a repeated Loaded event does not reload or
        // reshuffle them.
        if (_current is not null || _profiles.Count > 0) return;
        // Any failure reading or parsing the manifest counts as no profiles, which collapses the
        // control.
        try { _profiles = LoadManifest(); }
        catch { _profiles = new List<Profile>(); }
        if (_profiles.Count == 0) { Visibility = Visibility.Collapsed; return; }
        // Shuffles by sorting indices on random keys; with three profiles the order could be [2,
        // 0, 1].
        _order = Enumerable.Range(0, _profiles.Count).OrderBy(_ => _random.Next()).ToList();
        _orderPos = 0;
        ShowProfile(_profiles[_order[0]], animate: false);
    }

    private static List<Profile> LoadManifest()
    {
        var resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/previews/manifest.json"));
        if (resource is null) return new List<Profile>();
        using var reader = new StreamReader(resource.Stream);
        var json = reader.ReadToEnd();
        return JsonSerializer.Deserialize<Manifest>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Profiles
            ?? new List<Profile>();
    }

    /// <summary>Decodes a strip once and crops it into frozen per-frame
    /// images (cached per strip file, so revisiting a profile costs nothing).</summary>
    private ImageSource[] FramesFor(Profile profile)
    {
        // A profile without an idle strip gets no frames, and Timer_Tick does nothing while it is
        // shown.
        if (!profile.Anims.TryGetValue(Anim, out var strip)) return Array.Empty<ImageSource>();
        if (_stripCache.TryGetValue(strip.File, out var cached)) return cached;
        var sheet = new BitmapImage();
        sheet.BeginInit();
        sheet.UriSource = new Uri($"pack://application:,,,/Assets/previews/{strip.File}");
        // OnLoad decodes the whole image now, which lets the bitmap be frozen and shared by every
        // crop.
        sheet.CacheOption = BitmapCacheOption.OnLoad;
        sheet.EndInit();
        sheet.Freeze();
        var frames = new ImageSource[strip.Frames];
        for (var i = 0; i < strip.Frames; i++)
        {
            // Takes only the top row; with W = 64, frame 3 is the rectangle starting at x = 192
            // that is 64 wide and H tall.
            var crop = new CroppedBitmap(sheet, new Int32Rect(i * strip.W, 0, strip.W, strip.H));
            crop.Freeze();
            frames[i] = crop;
        }
        _stripCache[strip.File] = frames;
        return frames;
    }

    private void ShowProfile(Profile profile, bool animate)
    {
        _current = profile;
        // Once the cache holds more than six strips it is emptied completely, so even the current
        // profile's strip is decoded again.
        if (_stripCache.Count > 6) _stripCache.Clear(); // hard cap across strips
        NameText.Text = profile.Name.ToUpperInvariant();
        SetText.Text = profile.Set ?? "";
        SetText.Visibility = string.IsNullOrEmpty(profile.Set) ? Visibility.Collapsed : Visibility.Visible;
        _frames = FramesFor(profile);
        _frame = 0;
        _loops = 0;
        if (_frames.Length > 0)
        {
            FrameImage.Source = _frames[0];
            ApplyFrameSize();
            var frameMs = profile.Anims[Anim].FrameMs;
            // Kept at 25 ms or more, so a FrameMs of 0 or 10 still ticks every 25 ms.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(25, frameMs));
            if (IsVisible) _timer.Start();
        }
        if (animate)
        {
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            StageRoot.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>Sizes the frame at its native aspect, scaled to fit the stage
    /// and never enlarged beyond MaxScale.</summary>
    private void ApplyFrameSize()
    {
        if (_current is null || !_current.Anims.TryGetValue(Anim, out var strip)) return;
        var maxW = StageArea.ActualWidth;
        // Leaves 4 pixels of height. A stage under 40 pixels in either direction is not yet laid
        // out, so the previous size is kept.
        var maxH = StageArea.ActualHeight - 4;
        if (maxW < 40 || maxH < 40) return;
        // The smaller ratio fits both directions, then the cap applies: a 100x80 frame on a
        // 300x204 stage gives min(200/80, 300/100) = 2.5, capped to 1.2, so 120x96.
        var scale = Math.Min(MaxScale, Math.Min(maxH / strip.H, maxW / strip.W));
        FrameImage.Width = strip.W * scale;
        FrameImage.Height = strip.H * scale;
    }

    private void StageArea_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyFrameSize();

    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_frames.Length == 0 || _transitioning) return;
        _frame++;
        // Wrapping past the last frame counts one loop; on the fourth wrap the profile advances
        // instead of showing frame 0.
        if (_frame >= _frames.Length)
        {
            _frame = 0;
            _loops++;
            if (_loops >= LoopsPerProfile)
            {
                AdvanceProfile();
                return;
            }
        }
        FrameImage.Source = _frames[_frame];
    }

    private void AdvanceProfile()
    {
        // Wraps back to the start of the same shuffled order without reshuffling.
        _orderPos = (_orderPos + 1) % _order.Count;
        TransitionTo(_profiles[_order[_orderPos]]);
    }

    private void TransitionTo(Profile profile)
    {
        if (_transitioning) return;
        _transitioning = true;
        _timer.Stop();
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        // The flag is cleared before ShowProfile so ticks for the new profile run; the fade-in
        // then replaces this animation on Opacity.
        fadeOut.Completed += (_, _) =>
        {
            _transitioning = false;
            ShowProfile(profile, animate: true);
        };
        StageRoot.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    private void Reroll_Click(object sender, RoutedEventArgs e)
    {
        // With one profile the loop below could never find a different one. Mid-fade the
        // transition would be dropped, so the order position is left where it is.
        if (_profiles.Count <= 1 || _transitioning) return;
        int next;
        // Keeps drawing until the pick differs from the current profile, which the count check
        // above keeps possible.
        do { next = _random.Next(_profiles.Count); }
        while (_profiles[next] == _current);
        // Moves the cycle position to the picked profile, so automatic advancing continues from
        // there in the shuffled order.
        _orderPos = _order.IndexOf(next);
        if (_orderPos < 0) _orderPos = 0;
        TransitionTo(_profiles[next]);
    }
}
