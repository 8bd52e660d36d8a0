/*
 * Builds the Funq container that wires the app's shared services. Each Register call stores either
 * a factory lambda or an instance that already exists, under a type and an optional name. The
 * lambdas resolve their dependencies only when that service is requested. Persistence goes through
 * a named "redundant" file system and named mutex accesses. Feed cache reads go through a caching
 * decorator over a protobuf repository. Logging is discarded by NullLog, and callers resolve
 * services from the returned container.
 */
using System;
using System.Net;
using System.Net.Browser;
using System.Net.Http;
using System.IO.IsolatedStorage;
using Selrolia.WindowsPhone.Net.Http.Compression;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Model.Tiles;
using Selrolia.WindowsPhone.Persistance;
using Funq;

namespace Selrolia.WindowsPhone
{
	public class CommonComposition
	{
		public const string SubscriptionMutexAccessName = "Subscriptions";
		public const string FeedCacheMutexAccessName = "FeedCache";
		public const string SettingsMutexAccessName = "Settings";

		public const string SubscriptionDataContextName = "Subscriptions";
		public const string FeedCacheDataContextName = "FeedCache";

		public static Container Create()
		{
			var container = new Container();

			// ReuseScope.None makes every resolve build a new MutexAccess, but all instances for
			// one name open the same global mutex with a 30 second timeout, so FeedCache and the
			// protobuf feed cache repository coordinate on one lock.
			container.Register<IMutexAccess>(SubscriptionMutexAccessName, (c) => new MutexAccess(@"Global\Selrolia_Subscriptions", TimeSpan.FromSeconds(30)))
				.ReusedWithin(ReuseScope.None);
			container.Register<IMutexAccess>(FeedCacheMutexAccessName, (c) => new MutexAccess(@"Global\Selrolia_FeedCache", TimeSpan.FromSeconds(30)))
				.ReusedWithin(ReuseScope.None);
			container.Register<IMutexAccess>(SettingsMutexAccessName, (c) => new MutexAccess(@"Global\Selrolia_Settings", TimeSpan.FromSeconds(30)))
				.ReusedWithin(ReuseScope.None);

			// LazyResolve hands the queue a function that resolves ApplicationSettings when it is
			// invoked, instead of the settings object itself.
			container.Register((c) => new FeedDownloadQueue(c.Resolve<IFeedCache>(), 
				c.Resolve<IMessenger>(), 
				c.Resolve<IDownloader>(),
				c.Resolve<ILog>(),
				c.LazyResolve<ApplicationSettings>()));
			container.Register<ApplicationSettings>(ctx => ctx.Resolve<ApplicationSettingsController>().ApplicationSettings);
			container.Register<ApplicationSettingsController>(
				ctx => new ApplicationSettingsController(
					ctx.Resolve<IApplicationSettingsRepository>(), ctx.Resolve<IMessenger>()));
			container.Register<IApplicationSettingsRepository>(
				ctx => new ApplicationSettingsRepository(ctx.ResolveNamed<IFileSystem>("redundant"), ctx.ResolveNamed<IMutexAccess>(SettingsMutexAccessName)));
			container.Register<IWebRequestCreate>(WebRequestCreator.ClientHttp);
			container.Register<IFileSystem>(new IsolatedStorageFileSystem(IsolatedStorageFile.GetUserStoreForApplication()));
			// Resolve runs immediately here, not inside a lambda, so the unnamed IFileSystem
			// registration above must come first; the "redundant" wrapper then decorates that
			// isolated storage file system.
			container.Register<IFileSystem>("redundant", new TerminationResistantFileSystem(container.Resolve<IFileSystem>()));
			container.Register<IMessenger>(new Messenger());
			container.Register<ISubscriptionRepository>(c => new ProtoBufSubscriptionRepository(
				c.ResolveNamed<IMutexAccess>(SubscriptionMutexAccessName), c.ResolveNamed<IFileSystem>("redundant")));
			container.Register<IFeedCacheRepository>("inner", c => new ProtoBufFeedCacheRepository(
				c.ResolveNamed<IMutexAccess>(FeedCacheMutexAccessName), c.ResolveNamed<IFileSystem>("redundant")));
			// The unnamed registration wraps the "inner" protobuf repository, so resolving
			// IFeedCacheRepository yields the caching decorator.
			container.Register<IFeedCacheRepository>(c => new CachedFeedCacheRepository(c.ResolveNamed<IFeedCacheRepository>("inner")));
			container.Register<IFeedCache>(c => new FeedCache(c.Resolve<IImageService>(),
				c.ResolveNamed<IFileSystem>("redundant"),
				c.Resolve<IFeedLoader>(), 
				c.ResolveNamed<IMutexAccess>(FeedCacheMutexAccessName),
				c.Resolve<IFeedCacheRepository>(), c.Resolve<IMessenger>(), c.Resolve<ILog>()));
			// FeedLoader gets the plain isolated storage file system rather than the "redundant"
			// one used by the repositories.
			container.Register<IFeedLoader>(c => new FeedLoader(
				c.ResolveNamed<HttpClient>("compressed"), 
				c.Resolve<IFeedParser>(),
				c.Resolve<IFileSystem>()));
			container.Register<HttpClient>("compressed", new HttpClient(new CompressedHttpClientHandler()));
			container.Register<IFeedParser>(c => new FactoryFeedParser(new RssFeedParser()));
			container.Register<IImageService>(c => new ImageService(c.Resolve<ILog>(), c.Resolve<IWebRequestCreate>()));
			container.Register<ISubscriptionService>(c => new SubscriptionService(c.Resolve<IFeedLoader>(), 
				c.Resolve<ISubscriptionRepository>(), c.Resolve<IFeedCache>(), c.Resolve<IMessenger>()));
			container.Register<ILog>(
				ctx => new NullLog()
			);
			container.Register(
				ctx => new LiveTileController(ctx.Resolve<IMessenger>(), ctx.Resolve<ISubscriptionService>(), ctx.Resolve<IFeedCache>()));

			return container;
		}
	}
}
