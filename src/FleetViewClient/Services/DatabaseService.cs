/*
 * Keeps a local SQLite file as a buffer for tag, full-tag, position, alarm and trip records that
 * wait to be sent. Insert and trip methods write rows. GetUnsend* methods hand out a batch of at
 * most maxPoints rows and set IsLocked on them. The caller then reports the outcome: a
 * Send*Successfully method deletes the rows (for full tags it only stamps them with 200), and a
 * Send*Failure method clears IsLocked and stores the status code and error text. Each public
 * method takes this instance's syncRoot monitor with a 5000 ms wait and opens its own connection.
 * The constructor creates or extends the tables and can start a daily cleanup timer.
 */
using AutoMapper;
using FleetViewClient.Models;
using FMSLib.Entities;
using FMSLib.Models;
using FMSLib.Request.Tag;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SQLite;
using Trip = FleetViewClient.Models.Trip;

namespace FleetViewClient.Services
{
    /// <summary>
    /// Every method has the same lock shape: Monitor.TryEnter waits up to timeout, the body runs in
    /// try, and finally calls Monitor.Exit. When the wait runs out, the insert, status, vacuum and
    /// cleanup methods only log or print and return, so data handed to them is not stored. The
    /// GetUnsend* methods, GetActiveAlarm and the trip start/stop methods throw
    /// SynchronizationLockException instead. GetLastGeo returns null.
    /// </summary>
    public class DatabaseService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DatabaseService));

        /// <summary>
        /// One lock object per instance serializes calls on this instance only. A second
        /// DatabaseService on the same file has its own object, so this lock does not order calls
        /// across instances.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Vessel id read from config. Most GetUnsend* queries match it against the row's vessel id
        /// column, GetUnsendGeos matches it against DataTagId, and StartNewTrip stamps it on new
        /// trips.
        /// </summary>
        private readonly int VesselId;
        /// <summary>
        /// Batch size for every GetUnsend* call and for GetActiveAlarm. A configured 0 is replaced
        /// by 100 in the constructor.
        /// </summary>
        private readonly int maxPoints;
        /// <summary>
        /// Status codes for which a failed row is fetched again. A row whose ErrorDetail is set
        /// qualifies for a GetUnsend* query only when its SentStatusCode is in this list; otherwise
        /// it stays until the cleanup timer ages it out.
        /// </summary>
        private readonly List<int> StatusCodeWhiteList;
        /// <summary>
        /// Retention in days for the cleanup timer. A value of 0 or less means no timer is started,
        /// and rows are never removed by age.
        /// </summary>
        private readonly int MAX_DAYS_KEEP_DATA;

        /// <summary>
        /// Milliseconds each method waits for syncRoot before taking its lock-timeout path.
        /// </summary>
        private readonly int timeout = 5000;
        /// <summary>
        /// Relative path, so the file is resolved against the process's current working directory.
        /// </summary>
        private readonly string dbPath = "fms.db";

        /// <summary>
        /// Holds the cleanup timer for the life of the service. It stays null when retention is 0
        /// or less.
        /// </summary>
        private Timer cleanupTimer;

        /// <summary>
        /// Config is read before the schema step, so the fields are set even if that step fails or
        /// is skipped. The timer is started only after the lock is released, so the first cleanup,
        /// which fires at once, runs after the tables have been created.
        /// </summary>
        public DatabaseService(ConfigService config)
        {
            VesselId = config.GetVesselId();
            maxPoints = config.GetMaxSendingPoints();
            // 0 is treated as unset. Without this, every batch would be empty: Skip(Count - 0)
            // followed by Take(0) returns no rows.
            if (maxPoints == 0) maxPoints = 100;
            syncRoot = new object();
            StatusCodeWhiteList = config.GetStatusCodeWhiteList();
            MAX_DAYS_KEEP_DATA = config.GetMaxDaysKeepData();
            // If the lock is not obtained within 5 seconds, the whole schema step is skipped with
            // only a console message. The object is still constructed and the timer may still
            // start.
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                log.Info("Obtained lock in Constructor");
                try
                {
                    // Each table follows one pattern. An empty GetTableInfo result means the table
                    // does not exist, and CreateTable builds it from the model. Otherwise, missing
                    // status and lock columns are added with ALTER TABLE, so an older file keeps
                    // its rows.
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        #region Tag
                        if (sqLiteConnection.GetTableInfo(nameof(Tag)).Count == 0)
                        {
                            sqLiteConnection.CreateTable<Tag>();
                        }
                        else
                        {
                            var info = sqLiteConnection.GetTableInfo(nameof(Tag));
                            if (!info.Any(c => c.Name == nameof(Tag.SentStatusCode)))
                            {
                                // ExecuteScalar is used only to run the DDL statement; its integer
                                // result is ignored.
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE Tag ADD COLUMN SentStatusCode integer");
                            }
                            if (!info.Any(c => c.Name == nameof(Tag.IsLocked)))
                            {
                                // NOT NULL DEFAULT 0 fills existing rows with false. Rows stored
                                // before this column existed therefore count as unlocked and are
                                // picked up by the GetUnsend* queries.
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE Tag ADD COLUMN IsLocked integer NOT NULL DEFAULT 0;");
                            }
                        }
                        #endregion
                        #region Geo
                        if (sqLiteConnection.GetTableInfo(nameof(Geo)).Count == 0)
                        {
                            sqLiteConnection.CreateTable<Geo>();
                        }
                        else
                        {
                            var info = sqLiteConnection.GetTableInfo(nameof(Geo));
                            if (!info.Any(c => c.Name == nameof(Geo.SentStatusCode)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE Geo ADD COLUMN SentStatusCode integer");
                            }
                            if (!info.Any(c => c.Name == nameof(Geo.IsLocked)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE Geo ADD COLUMN IsLocked integer NOT NULL DEFAULT 0;");
                            }
                        }
                        #endregion
                        #region Active Alarm
                        // Active alarms get only the create-if-missing step; no columns are added
                        // to an existing table.
                        if (sqLiteConnection.GetTableInfo(nameof(ActiveAlarmModel)).Count == 0)
                        {
                            sqLiteConnection.CreateTable<ActiveAlarmModel>();
                        }
                        else
                        {
                            var info = sqLiteConnection.GetTableInfo(nameof(ActiveAlarmModel));
                        }
                        #endregion
                        #region Alarm
                        if (sqLiteConnection.GetTableInfo(nameof(AlarmModel)).Count == 0)
                        {
                            sqLiteConnection.CreateTable<AlarmModel>();
                        }
                        else
                        {
                            var info = sqLiteConnection.GetTableInfo(nameof(AlarmModel));
                            if (!info.Any(c => c.Name == nameof(AlarmModel.SentStatusCode)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE AlarmModel ADD COLUMN SentStatusCode integer");
                            }
                            if (!info.Any(c => c.Name == nameof(AlarmModel.IsLocked)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE AlarmModel ADD COLUMN IsLocked integer NOT NULL DEFAULT 0;");
                            }
                        }
                        #endregion
                        #region Trip
                        if (sqLiteConnection.GetTableInfo(nameof(Trip)).Count == 0)
                        {
                            sqLiteConnection.CreateTable<Trip>();
                        }
                        else
                        {
                            var info = sqLiteConnection.GetTableInfo(nameof(Trip));
                            if (!info.Any(c => c.Name == nameof(Trip.SentStatusCode)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE Trip ADD COLUMN SentStatusCode integer");
                            }
                            if (!info.Any(c => c.Name == nameof(Trip.IsLocked)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE Trip ADD COLUMN IsLocked integer NOT NULL DEFAULT 0;");
                            }
                        }
                        #endregion

                        #region FullTag
                        if (sqLiteConnection.GetTableInfo(nameof(FullTag)).Count == 0)
                        {
                            sqLiteConnection.CreateTable<FullTag>();
                        }
                        else
                        {
                            var info = sqLiteConnection.GetTableInfo(nameof(FullTag));
                            if (!info.Any(c => c.Name == nameof(FullTag.SentStatusCode)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE FullTag ADD COLUMN SentStatusCode integer");
                            }
                            if (!info.Any(c => c.Name == nameof(FullTag.IsLocked)))
                            {
                                sqLiteConnection.ExecuteScalar<int>("ALTER TABLE FullTag ADD COLUMN IsLocked integer NOT NULL DEFAULT 0;");
                            }
                        }
                        #endregion

                        sqLiteConnection.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Schema errors are only printed. The service carries on with whatever schema
                    // the file already has, and later queries fail if a needed column is absent.
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in Constructor");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at Constructor!");
            }

            // The period is 1000*60*60*24 = 86,400,000 ms, one day. The due time of 0 runs the
            // first cleanup immediately on a thread-pool thread, where it waits for syncRoot like
            // any other call.
            if (MAX_DAYS_KEEP_DATA > 0)
            {
                cleanupTimer = new Timer(TimerCallback, null, 0, 1000 * 60 * 60 * 24);
            }
        }

        /// <summary>
        /// Replaces the whole ActiveAlarmModel table with the given alarms, mapped through
        /// AutoMapper. DeleteAll and InsertAll are separate statements, so a failure during the
        /// insert leaves the table empty. Errors are only printed.
        /// </summary>
        public void UpdateActiveAlarm(IEnumerable<AlarmModel> activeAlarms)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in activeAlarms");
                try
                {
                    // The mapper is configured on every call. ReverseMap registers both
                    // directions, and Map<ActiveAlarmModel> uses the
                    // AlarmModel-to-ActiveAlarmModel side.
                    var config = new MapperConfiguration(cfg => cfg.CreateMap<ActiveAlarmModel, AlarmModel>().ReverseMap());
                    IMapper iMapper = config.CreateMapper();
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        // This runs before the input check, so a null or empty input still clears
                        // the table.
                        sqLiteConnection.DeleteAll<ActiveAlarmModel>();
                        List<ActiveAlarmModel> activeAlarmModelsInsert = new List<ActiveAlarmModel>();
                        if (activeAlarms != null && activeAlarms.Count() > 0)
                        {
                            foreach (AlarmModel alarm in activeAlarms)
                            {
                                if (!sqLiteConnection.Table<ActiveAlarmModel>().Any(a => a.key == alarm.key))
                                {
                                    ActiveAlarmModel activeAlarmModel = iMapper.Map<ActiveAlarmModel>(alarm);
                                    activeAlarmModelsInsert.Add(activeAlarmModel);
                                }
                            }

                            // The second argument wraps all inserts in one transaction, so either
                            // the whole batch is stored or none of it is.
                            sqLiteConnection.InsertAll(activeAlarmModelsInsert, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in ActiveAlarmModel");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at Alarm!");
            }

        }

        /// <summary>
        /// Runs SQLite VACUUM, which rebuilds the database file and can shrink it after the deletes
        /// done by the success methods and the cleanup timer. Errors are logged and not rethrown.
        /// </summary>
        public void VacuumDB()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                log.Info("Obtained lock in VacuumDatabaseSuccessfully");
                SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true);
                try
                {
                    sqLiteConnection.ExecuteScalar<int>("VACUUM;");
                    sqLiteConnection.Close();
                    sqLiteConnection.Dispose();
                }
                catch (Exception ex)
                {
                    sqLiteConnection.Dispose();
                    log.Error(ex.Message, ex);
                }
                finally
                {
                    log.Info("Releasing lock in VacuumDatabaseSuccessfully");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                log.Error("Cannot Obtained lock in VacuumDatabase");
            }
        }

        /// <summary>
        /// Timer callback that deletes rows older than the retention window from five tables, each
        /// by its own time column: tags, full tags and positions by Timestamp, alarms by
        /// timestampLastOccurence, and trips by StartTime. The active-alarm table is not touched.
        /// Errors are printed.
        /// </summary>
        private void TimerCallback(Object state)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in TimerCallback");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        // Example: with MAX_DAYS_KEEP_DATA set to 7, a run at noon removes rows
                        // stamped before noon seven days earlier. This applies whether those rows
                        // were sent, failed or are still locked.
                        var fromTime = DateTimeOffset.Now.AddDays(-MAX_DAYS_KEEP_DATA);
                        sqLiteConnection.Table<Tag>().Where(t => t.Timestamp < fromTime).Delete();
                        sqLiteConnection.Table<FullTag>().Where(t => t.Timestamp < fromTime).Delete();
                        sqLiteConnection.Table<Geo>().Where(t => t.Timestamp < fromTime).Delete();
                        sqLiteConnection.Table<AlarmModel>().Where(t => t.timestampLastOccurence < fromTime).Delete();
                        // Trips are aged by start time, so a trip that is still open (StopTime
                        // null) is removed once its start falls before the cutoff.
                        sqLiteConnection.Table<Trip>().Where(t => t.StartTime < fromTime).Delete();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in TimerCallback");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at TimerCallback!");
            }
        }
        /// <summary>
        /// Stores the entire request serialized to JSON in Tags, with VesselId, Timestamp and
        /// TypeOfData also copied into their own columns so the queries can filter on them.
        /// </summary>
        public void InsertFullTag(EditFullTagRequest request)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in InsertFullTag");
                try
                {
                    var tag = new FullTag()
                    {
                        VesselId = request.VesselId,
                        Timestamp = request.Timestamp,
                        Tags = JsonConvert.SerializeObject(request),
                        TypeOfData = request.TypeOfData,
                    };
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        sqLiteConnection.Insert(tag);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in InsertFullTag");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at InsertFullTag!");
            }
        }

        /// <summary>
        /// Only request.Tags is serialized here, unlike InsertFullTag. GetUnsendTags skips any row
        /// whose stored JSON contains the text TypeOfData.
        /// </summary>
        public void InsertTag(EditTagRequestv1_1 request)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in InsertTag");
                try
                {
                    var tag = new Tag()
                    {
                        VesselId = request.VesselId,
                        Timestamp = request.Timestamp,
                        Tags = JsonConvert.SerializeObject(request.Tags),
                    };

                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        sqLiteConnection.Insert(tag);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in InsertTag");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at InsertTag!");
            }
        }

        /// <summary>
        /// Copies position, DataTagId and Timestamp. The DataTagId copied here is the column
        /// GetUnsendGeos compares with the configured vessel id.
        /// </summary>
        public void InsertGeo(GeoData request)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in InsertGeo");
                try
                {
                    var geo = new Geo()
                    {
                        Latitude = request.Latitude,
                        Longitude = request.Longitude,
                        DataTagId = request.DataTagId,
                        Timestamp = request.Timestamp,
                    };
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        sqLiteConnection.Insert(geo);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in InsertGeo");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at InsertGeo!");
            }
        }

        /// <summary>
        /// Inserts only alarms whose key is not already stored, so re-reporting an alarm that is
        /// still buffered does not add a second row. Each key check is a separate query. The passed
        /// objects themselves are inserted together in one transaction.
        /// </summary>
        public void InsertAlarm(IEnumerable<AlarmModel> alarms)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in Alarm");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        List<AlarmModel> alarmModels = new List<AlarmModel>();
                        // Count() enumerates the input once before the loop enumerates it again. A
                        // null input skips the work, leaving the table unchanged.
                        if (alarms != null && alarms.Count() > 0)
                        {
                            foreach (var alarm in alarms)
                            {
                                if (!sqLiteConnection.Table<AlarmModel>().Any(a => a.key == alarm.key))
                                {
                                    alarmModels.Add(alarm);
                                }
                            }

                            sqLiteConnection.InsertAll(alarmModels, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in Alarm");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at Alarm!");
            }
        }

        /// <summary>
        /// Unlocks the trips and records the HTTP status code and reason. GetUnsendTrips returns
        /// them again only if the status code is whitelisted, or if reason is null, which leaves
        /// ErrorDetail null.
        /// </summary>
        public void SendTripsFailure(List<Trip> trips, HttpStatusCode statusCode, string reason)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendTripsFailure");
                try
                {
                    foreach (Trip trip in trips)
                    {
                        trip.IsLocked = false;
                        trip.SentStatusCode = (int)statusCode;
                        trip.ErrorDetail = reason;
                    }
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        // UpdateAll writes every column of each passed object by primary key, so
                        // any other field the caller changed is stored too.
                        sqLiteConnection.UpdateAll(trips);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in SendTripsFailure");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTripsFailure!");
            }
        }

        /// <summary>
        /// Deletes only the trips that have a StopTime. A trip still running stays in the table
        /// with the IsLocked flag that GetUnsendTrips set, so it is not sent again until
        /// StopRunningTrip clears that flag while setting StopTime.
        /// </summary>
        public void SendTripsSuccessfully(List<Trip> trips)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        foreach (Trip trip in trips)
                        {
                            if (trip.StopTime!=null)
                            {
                                sqLiteConnection.Delete(trip);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTripsSuccessfully!");
            }
        }

        /// <summary>
        /// Selects up to maxPoints tag rows for this vessel that are unlocked, whose JSON lacks the
        /// text TypeOfData, and that have either never failed or failed with a whitelisted code,
        /// newest first. The rows are flagged IsLocked and written back before being returned, so a
        /// later call made before the outcome is reported gets a different batch.
        /// </summary>
        public List<Tag> GetUnsendTags()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in GetUnsendTags");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        var query = sqLiteConnection.Table<Tag>().Where(t => t.VesselId == VesselId && !t.IsLocked && !t.Tags.Contains("TypeOfData") && (t.ErrorDetail == null || StatusCodeWhiteList.Contains<int>(t.SentStatusCode)));
                        // Example: with 250 eligible rows and maxPoints at 100, this returns the
                        // 100 newest. The 150 older rows wait for later calls.
                        List<Tag> rows = query.OrderByDescending(o => o.Timestamp).Take(maxPoints).ToList();
                        foreach (Tag t in rows)
                        {
                            t.IsLocked = true;
                        }
                        // The flag is written while the lock is still held, so no other call on
                        // this instance can fetch the same rows in between.
                        sqLiteConnection.UpdateAll(rows);
                        return rows;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // On a database error this returns null. GetUnsendAlarm returns an empty list
                    // in the same case, and GetUnsendTrips rethrows.
                    return null;
                }
                finally
                {
                    Console.WriteLine("Releasing lock in GetUnsendTags");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock in GetUnsendTags!");
                throw new SynchronizationLockException("Could not obtain lock in GetUnsendTags!");
            }
        }
        /// <summary>
        /// Uses the same selection, locking and newest-first order as GetUnsendTags, but over
        /// FullTag and without the TypeOfData text filter. It also returns null on error.
        /// </summary>
        public List<FullTag> GetUnsendFullTags()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in GetUnsendFullTags");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        var query = sqLiteConnection.Table<FullTag>().Where(t => t.VesselId == VesselId && !t.IsLocked && (t.ErrorDetail == null || StatusCodeWhiteList.Contains<int>(t.SentStatusCode)));
                        List<FullTag> rows = query.OrderByDescending(o => o.Timestamp).Take(maxPoints).ToList();
                        foreach (FullTag t in rows)
                        {
                            t.IsLocked = true;
                        }
                        sqLiteConnection.UpdateAll(rows);
                        return rows;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return null;
                }
                finally
                {
                    Console.WriteLine("Releasing lock in GetUnsendFullTags");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock in GetUnsendTags!");
                throw new SynchronizationLockException("Could not obtain lock in GetUnsendTags!");
            }
        }

        /// <summary>
        /// Alarms are not ordered explicitly. The Skip/Take pair takes the last maxPoints eligible
        /// rows in the order SQLite returns them, then locks them as the tag getters do.
        /// </summary>
        public List<AlarmModel> GetUnsendAlarm()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in GetUnsendAlarm");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        var query = sqLiteConnection.Table<AlarmModel>().Where(t => t.vesselId == VesselId && !t.IsLocked && (t.ErrorDetail == null || StatusCodeWhiteList.Contains<int>(t.SentStatusCode)));
                        // Example: 250 eligible rows with maxPoints at 100 give
                        // Skip(150).Take(100), which is rows 151 to 250. With 40 rows, Math.Max
                        // keeps the skip at 0 and all 40 are taken. query.Count() is a separate
                        // count query run before the page is read.
                        List<AlarmModel> rows = query.Skip(Math.Max(0, query.Count() - maxPoints)).Take(maxPoints).ToList();
                        foreach (AlarmModel t in rows)
                        {
                            t.IsLocked = true;
                        }
                        sqLiteConnection.UpdateAll(rows);
                        return rows;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // Errors give an empty list here, unlike the null returned by the tag getters.
                    return new List<AlarmModel>();
                }
                finally
                {
                    Console.WriteLine("Releasing lock in GetUnsendAlarm");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock in GetUnsendAlarm!");
                throw new SynchronizationLockException("Could not obtain lock in GetUnsendAlarm!");
            }
        }

        /// <summary>
        /// Returns the last maxPoints active alarms with no filter and sets IsLocked on them.
        /// Because the query ignores IsLocked, repeated calls return the same rows.
        /// </summary>
        public List<ActiveAlarmModel> GetActiveAlarm()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in GetActiveAlarmFromDB");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        TableQuery<ActiveAlarmModel> query = sqLiteConnection.Table<ActiveAlarmModel>();
                        List<ActiveAlarmModel> rows = query.Skip(Math.Max(0, query.Count() - maxPoints)).Take(maxPoints).ToList();
                        foreach (ActiveAlarmModel t in rows)
                        {
                            t.IsLocked = true;
                        }
                        sqLiteConnection.UpdateAll(rows);
                        return rows;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return new List<ActiveAlarmModel>();
                }
                finally
                {
                    Console.WriteLine("Releasing lock in GetActiveAlarmFromDB");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock in GetUnsendAlarm!");
                throw new SynchronizationLockException("Could not obtain lock in GetUnsendAlarm!");
            }
        }
        /// <summary>
        /// Closes the first open trip (StopTime null) for this vessel by stamping the given time
        /// and clearing IsLocked, so GetUnsendTrips picks it up again and sends it with its stop
        /// time. With no open trip it does nothing. Errors are logged and rethrown.
        /// </summary>
        public void StopRunningTrip(DateTimeOffset now)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                log.Debug("Obtained lock in StopRunningTrip");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        // FirstOrDefault closes only one trip per call, even if several are open.
                        Trip runningTrip = sqLiteConnection.Table<Trip>().Where(t => t.VesselId == VesselId && t.StopTime == null).FirstOrDefault();
                        if (runningTrip != null)
                        {
                            runningTrip.StopTime = now;
                            runningTrip.IsLocked = false;
                            sqLiteConnection.Update(runningTrip);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw;
                }
                finally
                {
                    log.Debug("Releasing lock in StopRunningTrip");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                log.Error("Could not obtain lock in StopRunningTrip!");
                throw new SynchronizationLockException("Could not obtain lock in StopRunningTrip!");
            }
        }
        /// <summary>
        /// Builds a new row from only the Name, Detail and Note of the argument. StartTime is the
        /// current local time and VesselId comes from config, whatever the argument holds. An
        /// already open trip is not closed here; StopRunningTrip does that.
        /// </summary>
        public void StartNewTrip(Trip trip)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                log.Debug("Obtained lock in StartNewTrip");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        var newTrip = new Trip()
                        {
                            Name = trip.Name,
                            Detail = trip.Detail,
                            Note = trip.Note,
                            StartTime = DateTimeOffset.Now,
                            VesselId = VesselId,
                        };
                        sqLiteConnection.Insert(newTrip);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw;
                }
                finally
                {
                    log.Debug("Releasing lock in StartNewTrip");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                log.Error("Could not obtain lock in StartNewTrip!");
                throw new SynchronizationLockException("Could not obtain lock in StartNewTrip!");
            }
        }

        /// <summary>
        /// Selects and locks the last maxPoints eligible trips, using the same Skip/Take paging as
        /// GetUnsendAlarm. Open trips qualify too, which is why SendTripsSuccessfully keeps rows
        /// without a StopTime. Errors are rethrown.
        /// </summary>
        public List<Trip> GetUnsendTrips()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in GetUnsendTrips");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        var query = sqLiteConnection.Table<Trip>().Where(t => t.VesselId == VesselId && !t.IsLocked && (t.ErrorDetail == null || StatusCodeWhiteList.Contains(t.SentStatusCode)));
                        List<Trip> rows = query.Skip(Math.Max(0, query.Count() - maxPoints)).Take(maxPoints).ToList();
                        foreach (Trip t in rows)
                        {
                            t.IsLocked = true;
                        }
                        sqLiteConnection.UpdateAll(rows);
                        return rows;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
                finally
                {
                    Console.WriteLine("Releasing lock in GetUnsendTrips");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock in GetUnsendTrips!");
                throw new SynchronizationLockException("Could not obtain lock in GetUnsendTrips!");
            }
        }
        /// <summary>
        /// Paging and locking work as in GetUnsendTrips. Here the configured vessel id is compared
        /// with the row's DataTagId, the value InsertGeo copied from the request. Errors are logged
        /// and rethrown.
        /// </summary>
        public List<Geo> GetUnsendGeos()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                log.Debug("Obtained lock in  GetUnsendGeos");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        var query = sqLiteConnection.Table<Geo>().Where(t => t.DataTagId == VesselId && !t.IsLocked && (t.ErrorDetail == null || StatusCodeWhiteList.Contains<int>(t.SentStatusCode)));
                        List<Geo> rows = query.Skip(Math.Max(0, query.Count() - maxPoints)).Take(maxPoints).ToList();
                        foreach (Geo t in rows)
                        {
                            t.IsLocked = true;
                        }
                        sqLiteConnection.UpdateAll(rows);
                        return rows;
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    throw;
                }
                finally
                {
                    log.Debug("Releasing lock in GetUnsendGeos");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                log.Error("Could not obtain lock in GetUnsendGeos!");
                throw new SynchronizationLockException("Could not obtain lock in GetUnsendGeos!");
            }
        }

        /// <summary>
        /// Deletes the sent alarms by primary key in one statement built from their ids. Example:
        /// ids 3, 7 and 9 give DELETE FROM AlarmModel WHERE Id IN (3,7,9);. A null list throws
        /// inside the try and is only logged.
        /// </summary>
        public void SendAlarmDataSuccessfully(List<AlarmModel> alarms)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendAlarmDataSuccessfully");
                SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true);
                {
                    try
                    {
                        sqLiteConnection.ExecuteScalar<int>($"DELETE FROM AlarmModel WHERE Id IN ({string.Join(",", alarms.Select(a => a.Id).ToArray())});");
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        // In this finally block the monitor is released before the connection is
                        // closed and disposed. The forced garbage collection and the wait for
                        // finalizers then run outside the lock.
                        log.Debug("Releasing lock in SendAlarmDataSuccessfully");
                        Monitor.Exit(syncRoot);
                        sqLiteConnection.Close();
                        sqLiteConnection.Dispose();
                        sqLiteConnection = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTagDataSuccessfully!");
            }
        }
        /// <summary>
        /// Uses the same single-statement delete by id as SendAlarmDataSuccessfully, against the
        /// Tag table.
        /// </summary>
        public void SendTagDataSuccessfully(List<Tag> tags)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendTagDataSuccessfully");
                SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true);
                {
                    try
                    {
                        sqLiteConnection.ExecuteScalar<int>($"DELETE FROM Tag WHERE Id IN ({string.Join(",", tags.Select(t => t.Id).ToArray())});");
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        log.Debug("Releasing lock in SendTagDataSuccessfully");
                        Monitor.Exit(syncRoot);
                        sqLiteConnection.Close();
                        sqLiteConnection.Dispose();
                        sqLiteConnection = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTagDataSuccessfully!");
            }
        }
        /// <summary>
        /// Unlike the other success methods, this keeps the rows. It sets SentStatusCode to 200 and
        /// writes every field back, so IsLocked stays as the caller's objects hold it: true for
        /// rows from GetUnsendFullTags. The rows remain until the cleanup timer removes them by
        /// age.
        /// </summary>
        public void SendFullTagDataSuccessfully(List<FullTag> tags)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendFullTagDataSuccessfully");
                SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true);
                {
                    try
                    {
                        foreach (FullTag tag in tags)
                        {
                            tag.SentStatusCode = 200;
                        }
                        sqLiteConnection.UpdateAll(tags);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        log.Debug("Releasing lock in SendFullTagDataSuccessfully");
                        Monitor.Exit(syncRoot);
                        sqLiteConnection.Close();
                        sqLiteConnection.Dispose();
                        sqLiteConnection = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTagDataSuccessfully!");
            }
        }
        /// <summary>
        /// Unlocks the alarms and stores the status code and result text. They are fetched again
        /// only when that code is whitelisted or result is null.
        /// </summary>
        public void SendAlarmFailure(List<AlarmModel> alarms, HttpStatusCode statusCode, string result)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendAlarmFailure");
                try
                {
                    foreach (AlarmModel alarm in alarms)
                    {
                        alarm.IsLocked = false;
                        alarm.SentStatusCode = (int)statusCode;
                        alarm.ErrorDetail = result;
                    }
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        sqLiteConnection.UpdateAll(alarms);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in SendAlarmFailure");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendAlarmFailure!");
            }
        }
        /// <summary>
        /// Treats result as a per-row report: a JSON object whose keys are tag timestamps and whose
        /// values are error texts. Tags named in it are unlocked and stored with their text. Tags
        /// not named are deleted as accepted. If result cannot be read that way, the fallback
        /// unlocks every tag and stores the whole result as the error.
        /// </summary>
        public void SendTagDataFailure(List<Tag> tags, HttpStatusCode statusCode, string result)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendTagDataFailure");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        try
                        {
                            // For 403 Forbidden neither branch runs. The tags are neither updated
                            // nor deleted and keep the IsLocked flag set by GetUnsendTags.
                            if (statusCode != HttpStatusCode.Forbidden)
                            {
                                Dictionary<DateTimeOffset, string> detail = JsonConvert.DeserializeObject<Dictionary<DateTimeOffset, string>>(result);
                                foreach (Tag tag in tags)
                                {
                                    // Keys are compared as DateTimeOffset instants, so a key with
                                    // a different offset but the same moment still matches.
                                    // Example: with three tags and a report naming one of their
                                    // timestamps, that tag is updated and the other two are
                                    // deleted.
                                    if (detail.ContainsKey(tag.Timestamp))
                                    {
                                        tag.IsLocked = false;
                                        tag.SentStatusCode = (int)statusCode;
                                        tag.ErrorDetail = detail[tag.Timestamp];
                                        sqLiteConnection.Update(tag);
                                    }
                                    else
                                    {
                                        sqLiteConnection.Delete(tag);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Reached when deserialization throws, and also when it yields null,
                            // because the first ContainsKey call then throws.
                            foreach (Tag tag in tags)
                            {
                                tag.IsLocked = false;
                                tag.SentStatusCode = (int)statusCode;
                                tag.ErrorDetail = result;
                            }
                            sqLiteConnection.UpdateAll(tags);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in SendTagDataFailure");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTagDataFailure!");
            }
        }
        /// <summary>
        /// Reads the same per-timestamp report as SendTagDataFailure, with two differences: there
        /// is no Forbidden check, and full tags missing from the report are left untouched rather
        /// than deleted, so they keep IsLocked set.
        /// </summary>
        public void SendFullTagDataFailure(List<FullTag> tags, HttpStatusCode statusCode, string result)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendTagDataFailure");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        try
                        {
                            Dictionary<DateTimeOffset, string> detail = JsonConvert.DeserializeObject<Dictionary<DateTimeOffset, string>>(result);
                            foreach (FullTag tag in tags)
                            {
                                if (detail.ContainsKey(tag.Timestamp))
                                {
                                    tag.IsLocked = false;
                                    tag.SentStatusCode = (int)statusCode;
                                    tag.ErrorDetail = detail[tag.Timestamp];
                                    sqLiteConnection.Update(tag);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            foreach (FullTag tag in tags)
                            {
                                tag.IsLocked = false;
                                tag.SentStatusCode = (int)statusCode;
                                tag.ErrorDetail = result;
                            }
                            sqLiteConnection.UpdateAll(tags);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in SendTagDataFailure");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendTagDataFailure!");
            }
        }

        /// <summary>
        /// Unlocks the positions and stores the status code and result text, so they are retried
        /// only when that code is whitelisted or result is null.
        /// </summary>
        public void SendGeoDataFailure(List<Geo> geos, HttpStatusCode statusCode, string result)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendGeoDataFailure");
                try
                {
                    foreach (Geo geo in geos)
                    {
                        geo.IsLocked = false;
                        geo.SentStatusCode = (int)statusCode;
                        geo.ErrorDetail = result;
                    }
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        sqLiteConnection.UpdateAll(geos);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Console.WriteLine("Releasing lock in SendGeoDataFailure");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendGeoDataFailure!");
            }
        }
        /// <summary>
        /// Uses the same single-statement delete by id as SendAlarmDataSuccessfully, against the
        /// Geo table.
        /// </summary>
        public void SendGeoDataSuccessfully(List<Geo> geos)
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                Console.WriteLine("Obtained lock in SendGeoDataSuccessfully");
                SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true);
                {
                    try
                    {
                        sqLiteConnection.ExecuteScalar<int>($"DELETE FROM Geo WHERE Id IN ({string.Join(",", geos.Select(g => g.Id).ToArray())});");
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        log.Debug("Releasing lock in SendGeoDataSuccessfully");
                        Monitor.Exit(syncRoot);
                        sqLiteConnection.Close();
                        sqLiteConnection.Dispose();
                        sqLiteConnection = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            else
            {
                Console.WriteLine("Could not obtain lock at SendGeoDataSuccessfully!");
            }
        }

        /// <summary>
        /// Returns the final Geo row in the order SQLite reads the table, across all vessels. An
        /// empty table makes Last throw; that is logged and turned into null, the same value
        /// returned when the lock times out.
        /// </summary>
        public Geo GetLastGeo()
        {
            if (Monitor.TryEnter(syncRoot, timeout))
            {
                log.Debug("Obtained lock in GetLastGeo");
                try
                {
                    using (SQLiteConnection sqLiteConnection = new SQLiteConnection(dbPath, true))
                    {
                        return sqLiteConnection.Table<Geo>().Last();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    return null;
                }
                finally
                {
                    log.Debug("Releasing lock in GetLastGeo");
                    Monitor.Exit(syncRoot);
                }
            }
            else
            {
                log.Error("Could not obtain lock at GetLastGeo!");
                return null;
            }
        }
    }
}
