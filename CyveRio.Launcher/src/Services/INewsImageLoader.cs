using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;

namespace CyveRio.Launcher.Services;

/// <summary>
/// Loads the news headlines' artwork — small images fetched over the network. The view model asks
/// per URL and awaits a decoded <see cref="IImage"/>. Fetched images are cached.
/// </summary>
public interface INewsImageLoader
{
    /// <summary>Fetch, decode, and cache the image at <paramref name="url"/> — or return the cached
    /// one.</summary>
    public Task<IImage?> LoadAsync(Uri url, CancellationToken ct);

    /// <summary>Drop every cached image except those at <paramref name="urls"/>.</summary>
    public void Retain(IReadOnlyCollection<Uri> urls);
}
