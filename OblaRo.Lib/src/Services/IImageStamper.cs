/*
 * Adds exhibit stickers to a batch of placements, and removes or inspects the sticker on a single
 * document. Adding and removing are governed by image stamper settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services
{
    public interface IImageStamper
    {
        Task AddExhibitStickers(IReadOnlyList<ExhibitStickerPlacement> placements, ImageStamperSettings settings, IExecutionStatus status);

        Task RemoveExhibitSticker(Document doc, ImageStamperSettings settings, CancellationToken token = default);

        Task<bool> HasExhibitSticker(Document doc);

        Task<ExhibitStickerSettings> GetExhibitStickerSettings(Document doc);
    }
}
