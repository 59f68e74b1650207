/*
 * Checks the container, JSON configuration and LiteDB storage end to end. The first test builds an
 * Autofac host and checks that one location change reaches a registered IChangeLang singleton and
 * MessagePipe subscribers once each. The second checks how present, missing, optional and
 * unregistered JSON entries behave. The third drives a LiteDB storage through unique and replacing
 * inserts and gate timeouts, then reopens the same file.
 */
using CoreLib;
using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.DataStorage;
using CoreLib.DependencyInjection;
using CoreLib.Events;
using CoreLib.Exceptions;
using CoreLib.Location;
using LiteDB;
using MessagePipe;
using Microsoft.Extensions.Logging.Abstractions;

namespace CoreLib.Tests;

public class ContainerAndStorageTests
{
    /// <summary>
    /// Counts the language changes handed to it, so a test can assert exactly one.
    /// </summary>
    public class LangAware : IChangeLang
    {
        public int Changes;
        public void ChangeLang(SettingChangedEventArgs e) => Changes++;
    }

    [Fact]
    public async Task ContainerResolvesAndHandsChangeLangToLocationManager()
    {
        IOCContainerHost host = new AutofacContainerHost();
        host.RegisterDefault().RegisterSerilogLogging();
        host.RegisterSingle<LangAware>();
        // Resolving before Build fails with NullReferenceException, so registrations are only
        // usable once the host is built.
        Assert.Throws<NullReferenceException>(() => host.Resolve<LangAware>());
        await host.Build();

        var published = 0;
        using var sub = host.Resolve<IAsyncSubscriber<SettingChangedEventArgs>>().Subscribe((e, ct) =>
        {
            published++;
            return ValueTask.CompletedTask;
        });
        var aware = host.Resolve<LangAware>();
        // One location change must give one ChangeLang call on the singleton and one published
        // event.
        host.Resolve<LocationManager>().ChangeLocation();

        Assert.Equal(1, aware.Changes);
        Assert.Equal(1, published);
        Assert.Same(host.Resolve<ConfigHelper>(), host.Resolve<ConfigHelper>());
        host.Stop();
    }

    public record Sample(string Name, int Count);

    [Fact]
    public async Task JsonFileConfigIsReadAndMissingFilesAreReported()
    {
        Directory.CreateDirectory(ConfigHelper.CONFIG_DIR);
        // A fresh name per run keeps this file from clashing with files from earlier runs in the
        // shared directory.
        var file = $"sample-{Guid.NewGuid():N}.json";
        File.WriteAllText(Path.Combine(ConfigHelper.CONFIG_DIR, file), "{\"Name\":\"pump\",\"Count\":3}");
        var helper = new ConfigHelper();

        helper.AddJsonFileConfig<Sample>("sample", file);
        Assert.Equal(new Sample("pump", 3), await helper.GetJsonFileConfigAsync<Sample>("sample"));

        Assert.Throws<FileNotFoundException>(() => helper.AddJsonFileConfig<Sample>("missing", "none.json", optional: false));
        // Leaving out optional lets a missing file through; reading it then gives null rather than
        // throwing.
        helper.AddJsonFileConfig<Sample>("optional", "none.json");
        Assert.Null(await helper.GetJsonFileConfigAsync<Sample>("optional"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => helper.GetJsonFileConfigAsync<Sample>("unknown"));
    }

    [CoreLib.DataStorage.CollectionDefinition("items")]
    public class Item : ILiteDbDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Lets the base storage read and assign the key without knowing the Id property.
        /// </summary>
        public object GetId() => Id;
        public void SetId(object v) => Id = (int)v;
    }

    class ItemStorage(string file) : BaseLiteDbStorage(NullLogger.Instance,
        new GenericOption<LiteDBConfig>(() => new LiteDBConfig("secret") { FileName = file }))
    {
        protected override void UpdateDb(int newVersion) { }
        protected override ConnectionString OnCreateConnectionString(ConnectionString conn) => conn;
        // Both match on Name; with autoDelete false a match raises RecordAlreadyExistException
        // instead of taking over the stored record.
        public Task<AddResult> AddUnique(Item item) => Add(item, i => i.Name == item.Name, autoDelete: false);
        public Task<AddResult> AddOrReplace(Item item) => Add(item, i => i.Name == item.Name);
        public Task<string[]> Names() => QueryCore<Item, string[]>(c => c.FindAll().Select(i => i.Name).ToArray());
        public Task<T> Query<T>(Func<ILiteCollection<Item>, T> query) => QueryCore(query);
    }

    [Fact]
    public async Task LiteDbStorageAddsRefusesDuplicatesAndQueries()
    {
        var file = Path.Combine(Path.GetTempPath(), $"corelib-{Guid.NewGuid():N}.db");
        using (var storage = new ItemStorage(file))
        {
            Assert.True((await storage.AddUnique(new Item { Id = 1, Name = "a" })).IsNew);
            await Assert.ThrowsAsync<RecordAlreadyExistException>(() => storage.AddUnique(new Item { Id = 2, Name = "a" }));
            var replaced = await storage.AddOrReplace(new Item { Id = 3, Name = "a" });
            Assert.False(replaced.IsNew);
            // Id 1 is the first record's key, not the 3 passed in, so the existing record keeps
            // its key.
            Assert.Equal(1, replaced.Id.AsInt32);
            await storage.AddUnique(new Item { Id = 4, Name = "b" });

            // A caller that gives up waiting for the gate must not open it for a third one while
            // the first still holds it.
            var running = 0;
            using var holding = new ManualResetEventSlim();
            var first = storage.Query(c => { Interlocked.Increment(ref running); holding.Set(); Thread.Sleep(3000); return Interlocked.Decrement(ref running); });
            holding.Wait();
            // The first query holds the gate for 3000 ms, so this one gives up with
            // DBOperationsTimeoutException.
            await Assert.ThrowsAsync<DBOperationsTimeoutException>(() => storage.Query(c => 0));
            // This third query runs only after the first finishes, so running is back to 0; a 1
            // would mean the timed-out call let it in early.
            Assert.Equal(0, await storage.Query(c => running));
            await first;
        }
        // Reopening the file after dispose shows both names were written to disk.
        using var reopened = new ItemStorage(file);
        Assert.Equal(new[] { "a", "b" }, (await reopened.Names()).OrderBy(n => n));
    }
}
