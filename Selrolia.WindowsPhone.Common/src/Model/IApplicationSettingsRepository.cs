/*
 * Declares asynchronous loading and saving of the single ApplicationSettings object.
 */
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public interface IApplicationSettingsRepository
    {
        Task<ApplicationSettings> Get();

        Task Update(ApplicationSettings applicationSettings);
    }
}
