/*
 * Wraps D-Bus access so callers get null or false instead of exceptions. Each bus connection is
 * made on first use of session or system. Call writes a method-call header and optional body,
 * sends it and decodes the reply with the given reader; the bool overload and property both go
 * through it.
 */
using Tmds.DBus.Protocol;

namespace DeskPet.Linux;

/// The session and system buses, each connected lazily once per process (with AutoConnect).
internal static class DBus
{
	static DBusConnection? sessionBus;
	static DBusConnection? systemBus;
	/// <summary>
	/// When connect returns null the field stays null, so each later access tries to connect again.
	/// </summary>
	public static DBusConnection session => sessionBus ??= connect(DBusAddress.Session);
	public static DBusConnection system => systemBus ??= connect(DBusAddress.System);

	static DBusConnection? connect(string? address)
	{
		if (string.IsNullOrEmpty(address)) return null;
		try { return new(new DBusConnectionOptions(address) { AutoConnect = true }); }
		catch (Exception e) { DeskPet.Shell.Log.error("dbus connect", e); return null; }
	}

	/// null when the bus isn't there or the call fails.
	public static async Task<T?> call<T>(DBusConnection? bus, string destination, string path, string @interface,
		string member, string? signature, BodyWriter? body, MessageValueReader<T> read)
	{
		if (bus == null) return default;
		try
		{
			MessageBuffer message;
			var writer = bus.GetMessageWriter();
			// The writer is disposed before the reply is awaited, and also when writing the header
			// or body throws.
			try
			{
				writer.WriteMethodCallHeader(destination, path, @interface, member, signature);
				body?.Invoke(ref writer);
				message = writer.CreateMessage();
			}
			finally { writer.Dispose(); }
			return await bus.CallMethodAsync(message, read).ConfigureAwait(false);
		}
		catch (Exception) { return default; }
	}

	/// <summary>
	/// The reader ignores the reply and yields true, so false means no bus or a failed call.
	/// </summary>
	public static async Task<bool> call(DBusConnection? bus, string destination, string path, string @interface,
		string member, string? signature = null, BodyWriter? body = null)
		=> await call(bus, destination, path, @interface, member, signature, body, (_, _) => true).ConfigureAwait(false);

	/// org.freedesktop.DBus.Properties.Get.
	public static Task<VariantValue?> property(DBusConnection? bus, string destination, string path,
		string @interface, string name)
		=> call(bus, destination, path, "org.freedesktop.DBus.Properties", "Get", "ss",
			(ref MessageWriter w) => { w.WriteString(@interface); w.WriteString(name); },
			(m, _) => (VariantValue?)m.GetBodyReader().ReadVariantValue());

	public delegate void BodyWriter(ref MessageWriter writer);
}
