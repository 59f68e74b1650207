/*
 * Base class for stores backed by a single LiteDatabase. The constructor first checks the version
 * in the config against a number kept in a side file, and lets the subclass migrate through
 * UpdateDb. It then opens the database. Every gated helper runs on the thread pool. Each one waits
 * up to two seconds on one AutoResetEvent, which lets one operation through at a time, and sets
 * the event again in finally. RunTransCore also asks the config whether the database must be
 * reopened, and swaps the instance under the same gate. The Add overloads replace records by id or
 * by a selector, each inside one transaction.
 */
using System;
using System.Reflection;
using LiteDB;
using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.Exceptions;
using CoreLib.Utils;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace CoreLib.DataStorage;

public abstract class BaseLiteDbStorage : IDisposable
{
    /// <summary>
    /// WAIT_TIMEOUT is in milliseconds, so a gate wait gives up after two seconds with
    /// DBOperationsTimeoutException.
    /// </summary>
    private const int
        TRANS_TIMEOUT = 10,
        WAIT_TIMEOUT = 2000;

    protected readonly IEnvOption<LiteDBConfig> dbConfig;
    protected readonly ILogger logger;
    /// <summary>
    /// Starts as the number read from the side file and is raised to the config version once
    /// UpdateDb succeeds.
    /// </summary>
    protected int currentVersion;
    private bool disposedValue;

    /// <summary>
    /// Starts unsignaled, so no operation can run until LoadCurrentDbFileCore opens the database
    /// and calls Set. An AutoResetEvent lets one waiter through per Set, which makes it a
    /// non-reentrant lock.
    /// </summary>
    private AutoResetEvent dbSwitchResetEvent;
    /// <summary>
    /// Stays null when OnCreateConnectionString returns null; CheckDatabase then throws for every
    /// access.
    /// </summary>
    private LiteDatabase database;

    public BaseLiteDbStorage(ILogger logger, IEnvOption<LiteDBConfig> dbConfig)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.dbConfig = dbConfig;
        dbSwitchResetEvent = new AutoResetEvent(false);
        // Runs from the base constructor, so overrides of UpdateDb and OnCreateConnectionString
        // run before the derived constructor body.
        LoadCurrentDbFileCore();
    }

    /// <summary>
    /// The side file is "&lt;FileName&gt;.version" in DataBaseDir, for example "locals.db.version",
    /// and holds a plain integer; a missing or unparseable file counts as 0. Example: file says 2
    /// and config says 3, so UpdateDb(3) runs and the file becomes "3"; with config 2 or lower
    /// nothing happens.
    /// </summary>
    private void LoadCurrentDbFileCore()
    {
        try
        {
            var newVersion = dbConfig.Get().Version;

            const string FILE_VERSION = "version";

            var path = Path.Combine(dbConfig.Get().DataBaseDir, $@"{dbConfig.Get().FileName ?? "locals.db"}.{FILE_VERSION}");
            var version =
                File.Exists(path) &&
                int.TryParse(File.ReadAllText(path), out int ver)
                    ? ver
                    : 0;

            currentVersion = version;

            if (newVersion > currentVersion)
            {
                UpdateDb(newVersion);
                // The file is written only after UpdateDb returns, so a migration that throws
                // leaves the old number and runs again on the next start.
                File.WriteAllText(path, newVersion.ToString());

                currentVersion = newVersion;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Update db failed!");
            throw;
        }

        try
        {
            var connectionString = CreateConnectionString();

            // The gate stays closed on this path, so every gated helper later fails with
            // DBOperationsTimeoutException.
            if (connectionString == null)
            {
                database = null;
                return;
            }

            database = new LiteDatabase(connectionString, dbConfig.Get().BsonMapper) { UtcDate = true };
            // First and only opening of the gate at startup.
            dbSwitchResetEvent.Set();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "LoadCurrentDbFile failed!");
            throw;
        }
    }

    /// <summary>
    /// Called before the database is opened; the previous version is still in currentVersion.
    /// </summary>
    protected abstract void UpdateDb(int newVersion);

    /// <summary>
    /// Default file is "locals.db" in DataBaseDir with the configured password; the subclass may
    /// adjust it or return null to skip opening.
    /// </summary>
    protected ConnectionString CreateConnectionString()
    {
        var fileName = dbConfig.Get().FileName ?? "locals.db";

        var connectionString = new ConnectionString
        {
            Connection = ConnectionType.Direct,
            Filename = Path.Combine(dbConfig.Get().DataBaseDir, fileName),
            Password = dbConfig.Get().Password
        };

        return OnCreateConnectionString(connectionString);
    }

    protected abstract ConnectionString OnCreateConnectionString(ConnectionString conn);

    /// <summary>
    /// Adapts a void action to the generic overload by returning a dummy 0.
    /// </summary>
    protected Task RunTransCore(Action<LiteDatabase> action, [CallerMemberName] string caller = "")
    {
        return RunTransCore(db =>
        {
            action(db);
            return 0;
        }, caller);
    }

    /// <summary>
    /// The order is update check, gate, BeginTrans, func, Commit. If func or Commit throws, the
    /// transaction rolls back and the exception is rethrown, and Checkpoint runs in both cases.
    /// </summary>
    protected Task<TResult> RunTransCore<TResult>(Func<LiteDatabase, TResult> func, [CallerMemberName] string caller = "")
    {
        return Task.Run(() =>
        {
            logger.LogDebug(caller + " transaction beginning");
            // Must come before this method takes the gate, because CheckUpdate waits on the same
            // non-reentrant event and would time out waiting on itself.
            CheckUpdate();

            if (!dbSwitchResetEvent.WaitOne(WAIT_TIMEOUT))
                throw new DBOperationsTimeoutException(caller);

            try
            {
                var db = CheckDatabase();

                // LiteDB lock timeout of ten seconds, separate from the two-second gate wait.
                db.Timeout = TimeSpan.FromSeconds(10);

                var transBeginned = db.BeginTrans();

                if (!transBeginned)
                {
                    // A false BeginTrans is thrown as a plain Exception; the outer finally still
                    // releases the gate.
                    throw new Exception("beginTrans timeout");
                }

                logger.LogDebug(caller + " transaction beginned");

                try
                {
                    var result = func(db);

                    db.Commit();

                    logger.LogDebug(caller + " transaction committed");

                    return result;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, caller + " transaction commit failed,execute rollback.");
                    db.Rollback();
                    throw;
                }
                finally
                {
                    // Writes the log into the data file after either commit or rollback.
                    db.Checkpoint();
                }
            }
            catch (DBOperationsTimeoutException)
            {
                throw;
            }
            finally
            {
                // Runs only after this call has acquired the gate.
                dbSwitchResetEvent.Set();
            }
        });
    }

    /// <summary>
    /// No transaction and no update check. FindById yields null for an unknown id, and that null is
    /// passed straight to query, so query must handle it.
    /// </summary>
    protected Task<TResult> FindIdCore<TDTO, TResult>(BsonValue id, Func<TDTO, TResult> query,
        [CallerMemberName] string caller = "") where TDTO : ILiteDbDto
    {
        return Task.Run(() =>
        {
            if (!dbSwitchResetEvent.WaitOne(WAIT_TIMEOUT))
                throw new DBOperationsTimeoutException(caller);

            try
            {
                var collection = GetCollection<TDTO>();

                var dto = collection.FindById(id);

                var result = query(dto);

                return result;
            }
            catch (DBOperationsTimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{nameof(FindIdCore)}<{caller}> failed.");
                throw;
            }
            finally
            {
                dbSwitchResetEvent.Set();
            }
        });
    }

    /// <summary>
    /// The gate is released as soon as query returns, so a lazy result enumerated later runs
    /// outside the gate.
    /// </summary>
    protected Task<TResult> QueryCore<TDTO, TResult>(Func<ILiteCollection<TDTO>, TResult> query,
        [CallerMemberName] string caller = "") where TDTO : ILiteDbDto
    {
        return Task.Run(() =>
        {
            if (!dbSwitchResetEvent.WaitOne(WAIT_TIMEOUT))
                throw new DBOperationsTimeoutException(caller);

            try
            {
                var collection = GetCollection<TDTO>();

                return query(collection);
            }
            catch (DBOperationsTimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{nameof(QueryCore)}<{caller}> failed.");
                throw;
            }
            finally
            {
                dbSwitchResetEvent.Set();
            }
        });
    }

    /// <summary>
    /// Untyped variant by collection name; documents inserted without an _id get a Guid.
    /// </summary>
    protected Task<TResult> QueryCore<TResult>(string name, Func<ILiteCollection<BsonDocument>, TResult> query,
        [CallerMemberName] string caller = "")
    {
        return Task.Run(() =>
        {
            if (!dbSwitchResetEvent.WaitOne(WAIT_TIMEOUT))
                throw new DBOperationsTimeoutException(caller);

            try
            {
                var collection = GetCollection(name);

                return query(collection);
            }
            catch (DBOperationsTimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{nameof(QueryCore)}<{caller}> failed.");
                throw;
            }
            finally
            {
                dbSwitchResetEvent.Set();
            }
        });
    }

    /// <summary>
    /// These helpers do not wait on the gate, so they can be called inside a transaction or query
    /// callback without blocking on themselves; called elsewhere they run ungated.
    /// </summary>
    protected string[] GetCollectionNames()
    {
        return CheckDatabase().GetCollectionNames().ToArray();
    }

    protected ILiteCollection<BsonDocument> GetCollection(string name)
    {
        return CheckDatabase()
            .GetCollection(name, BsonAutoId.Guid);
    }

    /// <summary>
    /// The name comes from CollectionDefinitionAttribute, or else the full type name, with dots
    /// removed in both cases. Example: "CoreLib.Models.UserDto" becomes "CoreLibModelsUserDto".
    /// </summary>
    protected ILiteCollection<TDTO> GetCollection<TDTO>() where TDTO : ILiteDbDto
    {
        var name = typeof(TDTO).GetCustomAttributes(true)
                .SingleOrDefault(i => i is CollectionDefinitionAttribute) is CollectionDefinitionAttribute attr
            ? attr.Name
            : null;

        var collectionName = name ?? typeof(TDTO).FullName ?? typeof(TDTO).Name;

        return GetCollection<TDTO>(collectionName.Replace(".", string.Empty));
    }

    /// <summary>
    /// Uses ObjectId auto ids. If TDTO declares a public static parameterless EnsureIndex, its
    /// result is applied each time the collection is fetched.
    /// </summary>
    protected ILiteCollection<TDTO> GetCollection<TDTO>(string name) where TDTO : ILiteDbDto
    {
        var col = CheckDatabase()
            .GetCollection<TDTO>(name, BsonAutoId.ObjectId);

        var method = typeof(TDTO).GetMethod("EnsureIndex", BindingFlags.Public | BindingFlags.Static);

        // Only a boxed (string, BsonExpression, bool) tuple matches; any other return value is
        // skipped.
        if (method != null && method.Invoke(null, null) is (string indexName, BsonExpression expression, bool unique))
        {
            col.EnsureIndex(indexName, expression, unique);
        }

        return col;
    }

    /// <summary>
    /// Replaces by id: any record with the same id is deleted and the new one inserted in one
    /// transaction, so a failed insert also rolls back the delete.
    /// </summary>
    protected async Task Add<TDTO>(TDTO data) where TDTO : ILiteDbDto
    {
        await RunTransCore(db =>
        {
            var col = GetCollection<TDTO>();

            // NOTE Delete existing if any
            {
                var idNew = new BsonValue(data.GetId());

                if (col.FindById(idNew) != null) col.Delete(idNew);
            }

            col.Insert(data);
        });
    }

    /// <summary>
    /// Same replace-by-id with an explicit collection name; the EnsureIndex hook still applies.
    /// </summary>
    protected async Task Add<TDTO>(TDTO data, string collectionName) where TDTO : ILiteDbDto
    {
        await RunTransCore(db =>
        {
            var col = GetCollection<TDTO>(collectionName);

            // NOTE Delete existing if any
            {
                var idNew = new BsonValue(data.GetId());

                if (col.FindById(idNew) != null) col.Delete(idNew);
            }

            col.Insert(data);
        });
    }

    /// <summary>
    /// Replace-by-_id for raw documents in a named collection with Guid auto ids.
    /// </summary>
    protected async Task Add(BsonDocument data,
        string collectionName)
    {
        await RunTransCore(db =>
        {
            var col = GetCollection(collectionName);
            var id = data["_id"] ?? throw new ArgumentException("missing _id");

            // NOTE Delete existing if any
            {
                if (col.FindById(id) != null) col.Delete(id);
            }

            col.Insert(data);
        });
    }

    /// <summary>
    ///     central thing to save TDTO to the LiteDB
    /// </summary>
    /// <param name="data"></param>
    /// <param name="indexSelector">index expression, must be unique (could just be the id)</param>
    /// <param name="autoDelete">
    ///     true to automatically delete the existing record, false  to preserve the current record and
    ///     throw</param>
    /// <param name="overWrite">true to update the existing record, false to drop the existing record and insert the new one</param>
    /// <typeparam name="TDTO"></typeparam>
    protected async Task<AddResult> Add<TDTO>(TDTO data, Expression<Func<TDTO, bool>> indexSelector,
        bool autoDelete = true, bool overWrite = true) where TDTO : ILiteDbDto
    {
        return await RunTransCore(db =>
        {
            var col = GetCollection<TDTO>();

            // Example traces. With no match, any record with the new id is cleared, the data is
            // inserted and the result is (true, newId). With a match and autoDelete=false, the
            // call throws and rolls back. With overWrite, the data takes over the existing id and
            // the result is (false, thatId). Otherwise the old record is deleted, the data is
            // inserted and the result is (true, newId).
            var exsisting = col.FindOne(indexSelector);

            if (exsisting == null)
            {
                // Delete existing id if has
                var idNew = new BsonValue(data.GetId());

                if (col.FindById(idNew) != null) col.Delete(idNew);

                // Insert the new item
                var id = col.Insert(data);

                return new AddResult(true, id);
            }

            if (!autoDelete) throw new RecordAlreadyExistException();

            if (overWrite)
            {
                // Overwrite
                data.SetId(exsisting.GetId());

                col.Update(data);

                return new AddResult(false, new BsonValue(data.GetId()));
            }

            // Drop and recreate
            col.Delete(new BsonValue(exsisting.GetId()));

            var id1 = col.Insert(data);

            return new AddResult(true, id1);
        });
    }

    /// <summary>
    /// ifDelete decides whether a record matching the selector may be replaced; returning false
    /// throws RecordAlreadyExistException and rolls back.
    /// </summary>
    protected async Task Add<TDTO>(TDTO data, Expression<Func<TDTO, bool>> indexSelector, Func<TDTO, bool> ifDelete)
        where TDTO : ILiteDbDto
    {
        await RunTransCore(db =>
        {
            var col = GetCollection<TDTO>();

            var exisitng = col.FindOne(indexSelector);

            if (exisitng == null)
            {
                // Delete existing id if has
                var idNew = new BsonValue(data.GetId());

                if (col.FindById(idNew) != null) col.Delete(idNew);
            }
            else
            {
                if (ifDelete(exisitng))
                    col.Delete(new BsonValue(exisitng.GetId()));
                else
                    throw new RecordAlreadyExistException();
            }

            col.Insert(data);
        });
    }

    /// <summary>
    /// Deleting an id that is absent changes nothing and does not throw.
    /// </summary>
    protected async Task Delete<TDTO>(object id) where TDTO : ILiteDbDto
    {
        await RunTransCore(db =>
        {
            var col = GetCollection<TDTO>();
            var idValue = new BsonValue(id);

            var old = col.FindById(idValue);

            col.Delete(idValue);
        });
    }

    protected void RemoveCollection(string name)
    {
        CheckDatabase().DropCollection(name);
    }

    protected void Rebuild()
    {
        CheckDatabase().Rebuild();
    }

    /// <summary>
    /// Disposal is reported before the null check, so a disposed store gives
    /// ObjectDisposedException even though database was nulled.
    /// </summary>
    private LiteDatabase CheckDatabase()
    {
        if (disposedValue) throw new ObjectDisposedException(nameof(database));
        return database ?? throw new NullReferenceException(nameof(database));
    }

    /// <summary>
    /// When the config reports changed database info, the current database is checkpointed and
    /// closed, then reopened from a fresh connection string, all while holding the gate. A null
    /// connection string leaves database null, and later CheckDatabase calls throw.
    /// </summary>
    private void CheckUpdate()
    {
        if (dbConfig.Get().UpdateDatabaseInfo())
        {
            if (!dbSwitchResetEvent.WaitOne(WAIT_TIMEOUT))
                throw new DBOperationsTimeoutException(nameof(CheckUpdate));

            try
            {
                database.Checkpoint();
                database.Dispose();

                var connectionString = CreateConnectionString();

                if (connectionString == null)
                {
                    database = null;
                    return;
                }

                database = new LiteDatabase(connectionString, dbConfig.Get().BsonMapper) { UtcDate = true };
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "CheckUpdate failed.");
                throw;
            }
            finally
            {
                dbSwitchResetEvent.Set();
            }
        }
    }

    #region IDisposable

    /// <summary>
    /// OnDispose runs first, while the database is still open, so subclasses can use it; the
    /// disposedValue check makes repeated calls no-ops.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposedValue) return;

        OnDispose(disposing);

        if (disposing)
        {
            database?.TryDispose();

            dbSwitchResetEvent.TryDispose();
        }

        database = null;

        disposedValue = true;
    }

    public void Dispose()
    {
        // 不要更改此代码。请将清理代码放入 "Dispose(bool disposing)" 方法中
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Hook for subclass cleanup before the database is released.
    /// </summary>
    protected virtual void OnDispose(bool disposing)
    {
    }

    #endregion
}
