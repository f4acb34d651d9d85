// Stand-in for the phone's device services, which the MAUI package leaves unimplemented on plain
// net10.0: a main loop with its dispatcher, named font sizes, Preferences and SecureStorage kept
// in one JSON file, DeviceInfo, DeviceDisplay and a Launcher that prints what it opens.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;

namespace Stubs.Phone;

/// <summary>The phone's main thread: runs posted work and dispatched actions one at a time.</summary>
public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly ConcurrentQueue<Action> work = new();
    readonly SemaphoreSlim signal = new(0);
    readonly Thread thread = Thread.CurrentThread;
    int running;

    public override void Post(SendOrPostCallback callback, object state)
    {
        work.Enqueue(() => callback(state));
        signal.Release();
    }

    public override void OperationStarted() => Interlocked.Increment(ref running);

    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref running);
        signal.Release();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs work until none is queued and no async void handler is still running.</summary>
    public void Settle(TimeSpan limit)
    {
        var end = DateTime.UtcNow + limit;
        while (true)
        {
            while (work.TryDequeue(out var action))
                action();
            var left = end - DateTime.UtcNow;
            if (Volatile.Read(ref running) == 0 && work.IsEmpty || left <= TimeSpan.Zero)
                return;
            signal.Wait(left);
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    /// <summary>
    /// This dispatcher throws on CreateTimer, whereas MAUI's platform dispatchers return a working
    /// timer, so app code that starts a dispatcher timer fails here.
    /// </summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The phone stand-in has no timers.");

    public IDispatcher GetForCurrentThread() => this;
}

/// <summary>Android's named font sizes in device-independent units.</summary>
public sealed class FontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Caption => 12,
        NamedSize.Title => 24,
        NamedSize.Header => 96,
        _ => 16,
    };
}

/// <summary>Preferences and SecureStorage, both kept in one JSON file so that they outlive a restart.</summary>
public sealed class Store : IPreferences, ISecureStorage
{
    readonly string file;
    readonly Dictionary<string, Dictionary<string, string>> data;

    public Store(string file)
    {
        this.file = file;
        data = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))
            : new();
    }

    Dictionary<string, string> Part(string name) =>
        data.TryGetValue(name ?? "", out var part) ? part : data[name ?? ""] = new();

    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(data));

    public bool ContainsKey(string key, string sharedName = null) => Part(sharedName).ContainsKey(key);

    public void Remove(string key, string sharedName = null)
    {
        Part(sharedName).Remove(key);
        Save();
    }

    public void Clear(string sharedName = null)
    {
        Part(sharedName).Clear();
        Save();
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        Part(sharedName)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        Part(sharedName).TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    /// <summary>
    /// SecureStorage values sit as plain text in the same JSON file as the preferences, under this
    /// part name; MAUI on Android encrypts them with a key from the Android Keystore.
    /// </summary>
    public const string Secure = "secure";

    public async Task<string> GetAsync(string key)
    {
        // Android's key store answers later, on the main thread.
        await Task.Yield();
        return Part(Secure).GetValueOrDefault(key);
    }

    public async Task SetAsync(string key, string value)
    {
        await Task.Yield();
        Set(key, value, Secure);
    }

    public bool Remove(string key)
    {
        bool had = ContainsKey(key, Secure);
        Remove(key, Secure);
        return had;
    }

    public void RemoveAll() => Clear(Secure);
}

public sealed class PhoneDevice : IDeviceInfo, IDeviceDisplay, ILauncher
{
    readonly TextWriter output;

    public PhoneDevice(TextWriter output, DisplayInfo display)
    {
        this.output = output;
        MainDisplayInfo = display;
    }

    /// <summary>
    /// Every device fact below is a fixed value here, whereas MAUI's DeviceInfo reads them from the
    /// running device.
    /// </summary>
    public string Model => "Pixel 7";
    public string Manufacturer => "Google";
    public string Name => "Telefon";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;

    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; }
    /// <summary>
    /// The accessors drop every handler, so no display change is ever reported; on a device MAUI
    /// raises this event when rotation or density changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }

    /// <summary>
    /// Every URI counts as openable here, and OpenAsync only writes an OPENED line, where MAUI's
    /// launcher asks the platform and hands the URI to another app.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri)
    {
        output.WriteLine("OPENED " + uri);
        return Task.FromResult(true);
    }
    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File.FullPath));
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    /// <summary>Hands the device's services to MAUI's statics.</summary>
    public static void Install(MainLoop loop, Store store, PhoneDevice device)
    {
        SynchronizationContext.SetSynchronizationContext(loop);
        DispatcherProvider.SetCurrent(loop);
        DependencyService.Register<IFontNamedSizeService, FontSizes>();
        SetStatic(typeof(Preferences), "SetDefault", store);
        SetStatic(typeof(SecureStorage), "SetDefault", store);
        SetStatic(typeof(Launcher), "SetDefault", device);
        SetStatic(typeof(DeviceInfo), "SetCurrent", device);
        SetStatic(typeof(DeviceDisplay), "SetCurrent", device);
    }

    static void SetStatic(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { value });
}
