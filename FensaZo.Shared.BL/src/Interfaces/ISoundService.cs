using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Plays the app's sounds; the platform project implements it.
    /// </summary>
    public interface ISoundService
    {
        Task PlaySoundAsync(string fileName);
    }
}
