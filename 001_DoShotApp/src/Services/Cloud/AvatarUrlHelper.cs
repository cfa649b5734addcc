/*
 * Turns avatar references from the API into absolute URLs and loads them as small frozen WPF
 * bitmaps. Resolve passes absolute http(s) and data URLs through, adds https to scheme-relative
 * ones, and prefixes other paths with the origin taken from the API base URL. TryLoad downloads on
 * the calling thread, while TryLoadAsync downloads on the thread pool and builds the bitmap on the
 * application dispatcher before calling back. Both share one HttpClient and return null instead of
 * throwing on failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DoShot.App.Services.Cloud;

public static class AvatarUrlHelper
{
	/// <summary>
	/// One shared client reuses connections; the 8-second timeout bounds both the blocking and the
	/// async download.
	/// </summary>
	private static readonly HttpClient Http = new()
	{
		Timeout = TimeSpan.FromSeconds(8),
	};

	public static string? Resolve(string? avatar, string apiBaseUrl)
	{
		if (string.IsNullOrWhiteSpace(avatar))
		{
			return null;
		}

		var raw = avatar.Trim();
		if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
			|| raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
			|| raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
		{
			return raw;
		}

		if (raw.StartsWith("//", StringComparison.Ordinal))
		{
			return $"https:{raw}";
		}

		var origin = OriginFromApiBase(apiBaseUrl);
		// Without a usable origin the value is returned as given, possibly still relative.
		if (string.IsNullOrEmpty(origin))
		{
			return raw;
		}

		if (!raw.StartsWith('/'))
		{
			return $"{origin}/{raw}";
		}

		return $"{origin}{raw}";
	}

	public static string OriginFromApiBase(string apiBaseUrl)
	{
		if (string.IsNullOrWhiteSpace(apiBaseUrl))
		{
			return "";
		}

		try
		{
			var uri = new Uri(apiBaseUrl.Trim().TrimEnd('/') + "/");
			return uri.GetLeftPart(UriPartial.Authority);
		}
		catch
		{
			// If the base does not parse as an absolute URI, the "/api/v1" segment is stripped as
			// plain text instead.
			return apiBaseUrl.Replace("/api/v1", "", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
		}
	}

	public static BitmapImage? TryLoad(string? url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			return null;
		}

		try
		{
			// Anything not starting with "http" goes through the URI loader; a relative path
			// throws there and ends as null.
			if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
				|| url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
				|| !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
			{
				return LoadFromUri(url);
			}

			using var request = new HttpRequestMessage(HttpMethod.Get, url);
			// Blocking send; a caller on the UI thread waits up to the client timeout.
			using var response = Http.Send(request);
			response.EnsureSuccessStatusCode();
			using var stream = response.Content.ReadAsStream();
			// OnLoad caching reads the whole stream during EndInit, so the bytes are copied out
			// and the response can be disposed.
			using var memory = new MemoryStream();
			stream.CopyTo(memory);
			// Rewound so the decoder starts at the first byte.
			memory.Position = 0;
			return LoadFromStream(memory);
		}
		catch
		{
			return null;
		}
	}

	public static void TryLoadAsync(string? url, Action<BitmapImage?> onDone)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			onDone(null);
			return;
		}

		// Without a running application there is no dispatcher to return to, so the callback gets
		// null at once on the caller's thread.
		var dispatcher = System.Windows.Application.Current?.Dispatcher;
		if (dispatcher is null)
		{
			onDone(null);
			return;
		}

		_ = System.Threading.Tasks.Task.Run(async () =>
		{
			byte[]? bytes = null;
			string? localOrData = null;
			try
			{
				if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
					|| url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
					|| !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
				{
					localOrData = url;
				}
				else
				{
					bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
				}
			}
			catch
			{
				bytes = null;
				localOrData = null;
			}

			// From here onDone runs on the dispatcher thread, for successes and failures alike.
			dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if (localOrData is not null)
					{
						onDone(LoadFromUri(localOrData));
						return;
					}

					if (bytes is null || bytes.Length == 0)
					{
						onDone(null);
						return;
					}

					using var stream = new MemoryStream(bytes);
					onDone(LoadFromStream(stream));
				}
				catch
				{
					onDone(null);
				}
			}));
		});
	}

	private static BitmapImage LoadFromUri(string url)
	{
		// The URI loader has no handler for data URLs, so their payload after the comma is
		// decoded here and loaded as bytes, as downloads are.
		if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
		{
			// With no comma, IndexOf gives -1 and the whole string goes to the Base64 decoder.
			using var stream = new MemoryStream(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]));
			return LoadFromStream(stream);
		}

		var image = new BitmapImage();
		image.BeginInit();
		image.UriSource = new Uri(url, UriKind.Absolute);
		// Decoding at 96 pixels wide keeps the height in proportion; OnLoad reads everything now
		// so the file can be released, and Freeze lets the image cross threads.
		image.DecodePixelWidth = 96;
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
		image.EndInit();
		image.Freeze();
		return image;
	}

	private static BitmapImage LoadFromStream(Stream stream)
	{
		var image = new BitmapImage();
		image.BeginInit();
		image.StreamSource = stream;
		image.DecodePixelWidth = 96;
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
		image.EndInit();
		image.Freeze();
		return image;
	}
}
