/*
 * Persists the landscape choice and the last window size in one JSON file, and raises Changed when
 * the choice flips. The constructor reads the file once. Set and RememberWindowSize update memory
 * under a lock and rewrite the whole file each time. A missing file means landscape on; a
 * malformed or incomplete file means off. I/O failures are logged while the in-memory values keep
 * working.
 */
using System.Text.Json;
using System.IO;
using System;
using System.Collections.Generic;
namespace ZenbeTro.Services.Layout;
public sealed class LandscapeModePreference
{
	internal const string FileName = "layout.json";
	internal const string PropertyName = "landscapeModeEnabled";
	private readonly string _path;
	private readonly Action<string> _log;
	private readonly object _gate = new();
	private bool _enabled;
	private (double Width, double Height)? _windowSize;

	// Landscape starts on only when no preferences file exists, i.e. when the user has never
	// made a choice. Once the file is written, the stored value decides.
	internal const bool DefaultWhenNeverChosen = true;

	public event Action<bool>? Changed;

	public LandscapeModePreference(string path, Action<string>? log = null)
	{
		_path = path ?? throw new ArgumentNullException(nameof(path));
		// A null log becomes a no-op, so later code calls _log without checks.
		_log = log ?? (_ => { });
		ReadStoredLayout();
	}

	public static string DefaultPath
	{
		get
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			return Path.Combine(appData, "ZenbeTro", FileName);
		}
	}

	public bool IsEnabled
	{
		get
		{
			lock (_gate)
			{
				return _enabled;
			}
		}
	}

	public bool Set(bool enabled)
	{
		lock (_gate)
		{
			// An unchanged value returns false without writing the file or raising Changed.
			if (enabled == _enabled) return false;
			_enabled = enabled;
			Persist();
		}
		// Changed is raised after the lock is released, so handlers run without holding the gate.
		Changed?.Invoke(enabled);
		return true;
	}

	internal static bool InterpretStoredValue(string? json)
	{
		if (json == null) return DefaultWhenNeverChosen;
		try
		{
			using var document = JsonDocument.Parse(json);
			var root = document.RootElement;
			// A file that exists but is unusable counts as off. A non-object root, a missing
			// property, or any value other than JSON true (the string "true", say) all give false.
			if (root.ValueKind != JsonValueKind.Object) return false;
			if (!root.TryGetProperty(PropertyName, out var value)) return false;
			return value.ValueKind == JsonValueKind.True;
		}
		catch (JsonException)
		{
			return false;
		}
	}

	internal (double Width, double Height)? WindowSize
	{
		get
		{
			lock (_gate)
			{
				return _windowSize;
			}
		}
	}

	internal void RememberWindowSize(double width, double height)
	{
		lock (_gate)
		{
			var stored = (Width: width, Height: height);
			// Tuple equality compares both numbers, so repeating the same size skips the disk
			// write.
			if (Equals(_windowSize, stored)) return;
			_windowSize = stored;
			Persist();
		}
	}

	private void ReadStoredLayout()
	{
		try
		{
			if (!File.Exists(_path))
			{
				_enabled = DefaultWhenNeverChosen;
				return;
			}
			var contents = File.ReadAllText(_path);
			// The flag is read before the size. Invalid JSON yields off here and then throws on
			// the Parse below, which the JsonException handler absorbs.
			_enabled = InterpretStoredValue(contents);
			using var document = JsonDocument.Parse(contents);
			var root = document.RootElement;
			// A size is kept only when both width and height are finite positive numbers.
			// Otherwise _windowSize stays null.
			if (root.ValueKind == JsonValueKind.Object
				&& root.TryGetProperty("width", out var width)
				&& root.TryGetProperty("height", out var height)
				&& width.ValueKind == JsonValueKind.Number
				&& height.ValueKind == JsonValueKind.Number
				&& width.TryGetDouble(out var storedWidth)
				&& height.TryGetDouble(out var storedHeight)
				&& double.IsFinite(storedWidth)
				&& double.IsFinite(storedHeight)
				&& storedWidth > 0
				&& storedHeight > 0)
			{
				_windowSize = (storedWidth, storedHeight);
			}
		}
		catch (JsonException)
		{
			// Corrupt file: InterpretStoredValue already fell back to off.
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// If reading fails, _enabled keeps its field default of false, matching the logged
			// "off".
			_log($"Landscape mode: could not read {_path}; using off ({ex.Message})");
		}
	}

	private void Persist()
	{
		try
		{
			var directory = Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
			// The flag is always written. Width and height are added only once a size is known,
			// e.g. {"landscapeModeEnabled":true,"width":1200,"height":750}.
			var values = new Dictionary<string, object?> { [PropertyName] = _enabled };
			if (_windowSize is { } size)
			{
				values.Add("width", size.Width);
				values.Add("height", size.Height);
			}
			// The file is written to a sibling .tmp and moved over the target, so a write that
			// fails midway leaves the earlier file in place.
			var tempPath = _path + ".tmp";
			File.WriteAllText(tempPath, JsonSerializer.Serialize(values));
			File.Move(tempPath, _path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Only logged: the in-memory flag and size still apply until the process ends.
			_log($"Landscape mode: could not save choice; it holds for this session ({ex.Message})");
		}
	}
}
