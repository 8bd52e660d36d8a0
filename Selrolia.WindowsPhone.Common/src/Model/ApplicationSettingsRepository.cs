/*
 * Stores application settings in a single file named "settings" using protobuf-net, with a type
 * model built once per repository. Reads and writes each run on a background task and hold the
 * mutex from IMutexAccess for the whole file access, so accesses coordinated through that mutex do
 * not overlap. A missing file yields ApplicationSettings.Default.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Persistance;
using ProtoBuf;
using ProtoBuf.Meta;
using TypeModel = ProtoBuf.Meta.TypeModel;

namespace Selrolia.WindowsPhone.Model
{
    public class ApplicationSettingsRepository : IApplicationSettingsRepository
    {
        private const string RelativePath = "settings";
        private readonly IFileSystem fileSystem;
        private readonly IMutexAccess mutexAccess;
        private readonly RuntimeTypeModel typeModel;

        public ApplicationSettingsRepository(
            IFileSystem fileSystem,
            IMutexAccess mutexAccess)
        {
            this.fileSystem = fileSystem;
            this.mutexAccess = mutexAccess;
            this.typeModel = TypeModel.Create();
            RegisterSerializers(typeModel);
        }

        private static void RegisterSerializers(
            RuntimeTypeModel model)
        {
            // EnumPassthru passes the enum values through as their underlying integers without
            // mapping each value; ApplicationSettings is added with default behaviour so its
            // members are picked up from its attributes.
            model.Add(typeof(BackgroundAgentMode), false)
                 .EnumPassthru = true;
            model.Add(typeof(TransferPreferences), false)
                 .EnumPassthru = true;
            model.Add(typeof(MigrationFlag), false)
                 .EnumPassthru = true;
            model.Add(typeof(ApplicationSettings), true);
        }

        public async Task<ApplicationSettings> Get()
        {
            return await TaskEx.Run(() => GetData());
        }

        protected Task DataTask(Action func)
        {
            return TaskEx.Run(func);
        }

        protected Task<T> DataTask<T>(Func<T> func)
        {
            return TaskEx.Run(func);
        }

        private ApplicationSettings GetData()
        {
            using (mutexAccess.Get())
            {
                if (!fileSystem.FileExists(RelativePath))
                    return ApplicationSettings.Default;

                using (var file = fileSystem.OpenRead(RelativePath))
                {
                    // Deserializes into a fresh instance, so members absent from the file keep the
                    // values set by the ApplicationSettings constructor.
                    return (ApplicationSettings) typeModel.Deserialize(
                        file,
                        new ApplicationSettings(),
                        typeof (ApplicationSettings));
                }
            }
        }

        public async Task Update(ApplicationSettings applicationSettings)
        {
            await TaskEx.Run(
                () =>
                {
                    using (mutexAccess.Get())
                    using (var file = fileSystem.OpenWrite(RelativePath))
                        typeModel.Serialize(file, applicationSettings);
                });
        }
    }
}
