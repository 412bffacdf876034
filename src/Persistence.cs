/*
 * Imports audio items into the DigitalRM SQL Server database, copies their files into configured
 * folders, publishes some of them to each radio station's on-air database, and also reads lookup
 * lists and updates timing for audio that already exists. UpdateDatabase loads folder IDs and
 * default lookup IDs from application settings into static fields, opens one connection and passes
 * each item to UpdateMusic, UpdateSpot, UpdateJingle or UpdateRM according to its type code. Each
 * of those checks the folder ID against HD, finds or creates a parent row (artist, customer or
 * type), and then inserts or updates the audio row inside its own transaction before copying the
 * file. Spots, jingles and RMs marked for publishing go through UpdateOnAirDatabase, which loops
 * over RadioStations and writes to each existing station database over separate connections.
 * UpdateAudio looks a file up by name across several tables and rewrites its start, mix and finish
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Configuration;
using System.Security.Cryptography;
using System.Xml.Serialization;
using FenvoLio.Core.Model;
using NLog;
using System.Reflection;

namespace FenvoLio.Core
{
    /// <summary>
    /// Holds no instance state. The static fields below are shared by every call and are rewritten
    /// on each UpdateDatabase call, so the private Update methods see whatever values the most
    /// recent LoadConfig set.
    /// </summary>
    public static class Persistence
    {
        /// <summary>
        /// One class-wide NLog logger. Most methods log a failure here and then rethrow it.
        /// TestaDBConfig rethrows without logging. CheckDatabaseExists and the per-station work in
        /// UpdateOnAirDatabase log their errors and swallow them.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Folder paths and their HD IDs for each audio kind. Only LoadConfig sets them, from
        /// settings of the form "id|path". For example, a MusicFolder value of "3|M:\Music" gives
        /// MUSIC_FOLDER_ID 3 and MUSIC_FOLDER "M:\Music". They keep their last loaded values
        /// between calls.
        /// </summary>
        private static string MUSIC_FOLDER;
        private static string JINGLES_FOLDER;
        private static string SPOTS_FOLDER;
        private static string RMS_FOLDER;
        private static int MUSIC_FOLDER_ID;
        private static int JINGLES_FOLDER_ID;
        private static int SPOTS_FOLDER_ID;
        private static int RMS_FOLDER_ID;
        /// <summary>
        /// Fallback lookup IDs taken from the first '|' field of IdiomaGenerico, GeneroGenerico and
        /// TipoProduto. UpdateMusic uses IDIOMA and GENERO when an item's IdiomaId or GeneroId is
        /// 0. UpdateSpot uses TIPO_PRODUTO when TipoProdutoId is 0.
        /// </summary>
        private static int IDIOMA;
        private static int GENERO;
        private static int TIPO_PRODUTO;


        /// <summary>
        /// Parses seven settings in a fixed order, splitting each on '|'. A missing key makes
        /// GetConfig return null and Split throw. A missing '|' in a folder setting makes path[1]
        /// throw. A non-numeric ID makes Convert.ToInt32 throw. Each such failure, and any error
        /// from GetConfig itself, is replaced by one generic exception asking for configuration, so
        /// the original cause is not passed on. Fields assigned before the failure keep their new
        /// values.
        /// </summary>
        private static void LoadConfig()
        {
            try
            {
                string paths = GetConfig("MusicFolder");
                string[] path = paths.Split('|');
                MUSIC_FOLDER_ID = Convert.ToInt32(path[0]);
                MUSIC_FOLDER =  path[1];

                paths = GetConfig("JingleFolder");
                path = paths.Split('|');
                JINGLES_FOLDER_ID = Convert.ToInt32(path[0]);
                JINGLES_FOLDER = path[1];

                paths = GetConfig("SpotFolder");
                path = paths.Split('|');
                SPOTS_FOLDER_ID = Convert.ToInt32(path[0]);
                SPOTS_FOLDER = path[1];

                paths = GetConfig("RMsFolder");
                path = paths.Split('|');
                RMS_FOLDER_ID = Convert.ToInt32(path[0]);
                RMS_FOLDER = path[1];

                // The three lookup settings need no '|'. A value of "5" splits into one element,
                // and IDIOMA becomes 5.
                paths = GetConfig("IdiomaGenerico");
                path = paths.Split('|');
                IDIOMA =Convert.ToInt32(path[0]);

                paths = GetConfig("TipoProduto");
                path = paths.Split('|');
                TIPO_PRODUTO = Convert.ToInt32(path[0]);

                paths = GetConfig("GeneroGenerico");
                path = paths.Split('|');
                GENERO = Convert.ToInt32(path[0]);
            }
            catch (Exception )
            {
                throw new Exception("O sistema precisa ser configurado antes de continuar.");
            }
        }

        /// <summary>
        /// Returns the value of an appSettings key from the configuration file opened below, or
        /// null when the key is absent. Errors while opening or reading that file are logged and
        /// rethrown. The file is opened again on every call, so the seven lookups in LoadConfig
        /// open it seven times.
        /// </summary>
        public static string GetConfig(string key)
        {
            try
            {
                // CodeBase is a file URI, so it is turned into a local path before the directory
                // name is taken from it.
                System.Uri executingPath = new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
                string executingPathString = System.IO.Path.GetDirectoryName(executingPath.LocalPath);
                // This reads the settings of FenvoLio.App.exe in the folder of this assembly, not
                // the configuration of the calling process. The connection strings read through
                // ConfigurationManager.ConnectionStrings elsewhere come from the running process
                // instead.
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(System.IO.Path.Combine(executingPathString, "FenvoLio.App.exe"));
                // Checking AllKeys first is what turns an absent key into a null return instead of
                // a lookup on a missing entry.
                if (config.AppSettings.Settings.AllKeys.Contains(key))
                {
                    return config.AppSettings.Settings[key].Value;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
            return null;
        }

        /// <summary>
        /// Opens and closes a connection with the given string to show that it works. It returns
        /// true on success and never returns false. Any failure, including a malformed connection
        /// string rejected by the constructor, is rethrown to the caller unchanged and is not
        /// logged.
        /// </summary>
        public static bool TestaDBConfig(string connectionString)
        {
            try
            {
                using (SqlConnection c = new SqlConnection(connectionString))
                {
                    c.Open();
                    c.Close();

                    return true;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Import


        /// <summary>
        /// Imports each item in list order over one shared open connection. Each item runs in its
        /// own transaction inside its Update method, so items before a failing one stay committed
        /// and items after it are not processed. The exception is logged and rethrown. Items whose
        /// TypeCode matches none of the four cases are skipped without a log entry.
        /// </summary>
        public static void UpdateDatabase(List<AudioType> audioList)
        {
            // Configuration is re-read on every call.
            LoadConfig();

            // The check uses the configured folders even when every item carries its own folder,
            // so all four settings are required for any import.
            if( string.IsNullOrEmpty(MUSIC_FOLDER) || string.IsNullOrEmpty(JINGLES_FOLDER) || string.IsNullOrEmpty(SPOTS_FOLDER) || string.IsNullOrEmpty(RMS_FOLDER))
            {
                throw new Exception("É necessário configurar a pasta padrão para cada tipo de áudio.");
            }

            // Reads the DigitalRM entry of the running process's configuration. If the entry is
            // missing, the indexer gives null and .ConnectionString throws before any item is
            // touched.
            string connectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
            // Only the DataSource part of the connection string goes to the log.
            logger.Info(String.Format("Usando {0} para conectar no banco do DigitalRM.", new SqlConnectionStringBuilder(connectionString).DataSource));
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    c.Open();
                    
                    // A null entry in audioList makes item.TypeCode throw here, before the null
                    // checks inside the Update methods are reached.
                    foreach (var item in audioList)
                    {
                        string pasta;
                        int pastaId;
                        switch (item.TypeCode)
                        {
                            case AudioTypes.MUSIC:
                                logger.Info("UpdateMusic");
                                pasta = MUSIC_FOLDER;
                                pastaId = MUSIC_FOLDER_ID;
                                // The override needs both a non-empty path and a positive ID. A
                                // path with ID 0, or an ID with an empty path, falls back to the
                                // configured pair, so the path and ID always come from the same
                                // source.
                                if(!string.IsNullOrEmpty(item.Pasta) && item.PastaId > 0)
                                {
                                    // An item that carries its own folder overrides the configured
                                    // one for that item alone.
                                    pasta = item.Pasta;
                                    pastaId = item.PastaId;
                                }
                                // The connection is handed over open. Each Update method begins
                                // and ends its own transaction on it, so no transaction is left
                                // pending between items once a call returns normally.
                                UpdateMusic(c, item, pasta, pastaId);
                                break;
                            case AudioTypes.SPOTS:
                                logger.Info("UpdateSpot");
                                pasta = SPOTS_FOLDER;
                                pastaId = SPOTS_FOLDER_ID;
                                if (!string.IsNullOrEmpty(item.Pasta) && item.PastaId > 0)
                                {
                                    pasta = item.Pasta;
                                    pastaId = item.PastaId;
                                }
                                UpdateSpot(c, item, pasta, pastaId);
                                break;
                            case AudioTypes.JINGLES:
                                pasta = JINGLES_FOLDER;
                                pastaId = JINGLES_FOLDER_ID;
                                if (!string.IsNullOrEmpty(item.Pasta) && item.PastaId > 0)
                                {
                                    pasta = item.Pasta;
                                    pastaId = item.PastaId;
                                }
                                logger.Info("UpdateJingle");
                                UpdateJingle(c, item, pasta, pastaId);
                                break;
                            case AudioTypes.RMS:
                                logger.Info("UpdateRM");
                                pasta = RMS_FOLDER;
                                pastaId = RMS_FOLDER_ID;
                                if (!string.IsNullOrEmpty(item.Pasta) && item.PastaId > 0)
                                {
                                    pasta = item.Pasta;
                                    pastaId = item.PastaId;
                                }
                                UpdateRM(c, item, pasta, pastaId);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
        }
        #endregion

        #region UpdateDatabase

        /// <summary>
        /// Finds or creates the artist, then inserts or updates the track matched by title and
        /// artist, and copies the file into MusicPath under an "Artist - Title.ext" name. All SQL
        /// runs on one command bound to a transaction begun here. That transaction is committed
        /// only after the copy. Any exception rolls it back and is rethrown. The caller owns the
        /// connection, which must already be open.
        /// </summary>
        private static void UpdateMusic(SqlConnection connection, AudioType musica, string MusicPath, int MusicPathId )
        {
            if (connection == null)
                throw new ArgumentException("connection é um parametro obrigatório");

            if (connection.State == ConnectionState.Closed)
                throw new Exception("SQL Server Connection is closed");

            if (musica == null)
                throw new ArgumentException("musica é um parametro obrigatório");

            // The folder is created when missing and then tested again, so the second test fails
            // only when creation did not leave a reachable directory. For a path that cannot be
            // created at all, CreateDirectory itself throws first.
            if (!Directory.Exists(MusicPath)) System.IO.Directory.CreateDirectory(MusicPath);

            if (!Directory.Exists(MusicPath))
                throw new ArgumentException(string.Format("O diretório {0} não existe ou não pode ser acessado na rede.", MusicPath));

            // The transaction is begun outside the try, so the Rollback in the catch always has a
            // transaction to act on. Every command below must carry it, because SqlClient refuses
            // to run a command without the pending transaction on a connection that has one.
            SqlTransaction transaction = connection.BeginTransaction();
            SqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Connection = connection;

            try
            {
                // count(id) always returns exactly one row, so Read followed by GetInt32(0) is
                // valid. A zero count means the folder ID is not a row of HD, and the import is
                // refused before anything is written.
                command.CommandText = string.Format("select count(id) As X from hd where id={0}", MusicPathId);
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    reader.Read();
                    int existente = reader.GetInt32(0);
                    reader.Close();
                    if (existente == 0)
                        throw new ArgumentException(string.Format("MusicPathId possui um valor inválido. Valor: {0}", MusicPathId));
                }

                var sql = "SELECT ID FROM ARTISTS WHERE NAME =@name";
                command.CommandText = sql;
                command.Parameters.Clear();
                // A null Artist is looked up, and inserted if needed, as an empty name, so every
                // artist-less track shares one artist row.
                command.Parameters.AddWithValue("@name", musica.Artist ?? string.Empty);
                reader = command.ExecuteReader();
                int artistId = 0;
                if (!reader.IsClosed)
                {
                    reader.Read();
                    // Read returns false when no artist matches. HasRows keeps GetInt32 from
                    // running in that case and leaves artistId at 0, which triggers the insert.
                    if (reader.HasRows)
                        artistId = reader.GetInt32(0);
                    reader.Close();

                    if (artistId == 0)
                    {
                        // @name is still in the parameter collection from the lookup, so the
                        // insert reuses it. SCOPE_IDENTITY returns a decimal, which
                        // Convert.ToInt32 turns into the new ID.
                        sql = "INSERT INTO ARTISTS (NAME) VALUES(@name);SELECT SCOPE_IDENTITY();";
                        command.CommandText = sql;
                        artistId = Convert.ToInt32(command.ExecuteScalar());
                    }
                }

                // Tracks are matched by artist and title, so a different artist's track with the
                // same title stays as it is.
                command.CommandText = "SELECT ID FROM MUSICTRACKS WHERE TITLE =@title AND ArtistID =@artistId";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@title", musica.Title ?? string.Empty);
                command.Parameters.AddWithValue("@artistId", artistId);
                reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    int musicTrackId = 0;

                    reader.Read();
                    if (reader.HasRows)
                        musicTrackId = reader.GetInt32(0);

                    reader.Close();

                    // The extension keeps its leading dot, such as ".mp3". It is stored as
                    // FileType and appended to the copied file's name, and UpdateAudio later
                    // matches on the same dotted form.
                    string extension = Path.GetExtension(musica.FileName);

                    // The parameters are rebuilt because the insert and update need @fileType and
                    // do not use @artistId. @title is added again after the Clear.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@title", musica.Title ?? string.Empty);
                    command.Parameters.AddWithValue("@fileType", extension ?? string.Empty);

                    if (musicTrackId == 0)
                    {
                        // The defaults are written back onto the caller's AudioType. After the
                        // call, an IdiomaId or GeneroId that was 0 reads as the configured IDIOMA
                        // or GENERO.
                        if (musica.IdiomaId == 0)
                        {
                            musica.IdiomaId = IDIOMA;
                        }
                        if (musica.GeneroId == 0)
                        {
                            musica.GeneroId = GENERO;
                        }
                        // IDs and times are formatted into the SQL text, while title and file type
                        // go through parameters. Rythm 100, FadeIn 0, Intro 500, FadeOut 0,
                        // Available 1 and Activ 1 are fixed values, and [Date] takes the server's
                        // current time. UpdateMusic writes IdiomaId into LanguageID and GeneroId
                        // into CategoryId.
                        command.CommandText = string.Format("INSERT INTO MUSICTRACKS (ArtistID, Title, Rythm,[Date],Available,Activ, PathId,Start,FadeIn, Intro, FadeOut,Mix, Finish, FileType,LanguageID, CategoryId) VALUES({0},@title,100,getDate(),1,1,{1},{2},0,500,0,{3},{4},@fileType,{5},{6})",
                                artistId, MusicPathId, musica.StartAsSec,
                                musica.MixAsSec, musica.DurationAsSec, musica.IdiomaId, musica.GeneroId);
                        musicTrackId = Convert.ToInt32(command.ExecuteScalar());
                    }
                    else
                    {
                        if (musica.IdiomaId == 0)
                        {
                            musica.IdiomaId = IDIOMA;
                        }
                        if (musica.GeneroId == 0)
                        {
                            musica.GeneroId = GENERO;
                        }
                        // An existing track is overwritten with the same fixed values and fresh
                        // times, and its [Date] is reset. A re-import therefore sets Available and
                        // Activ back to 1.
                        command.CommandText = string.Format("UPDATE MUSICTRACKS SET ArtistID={0}, Title=@title, Rythm=100,[Date]=getDate(),Available=1,Activ=1, PathId={1},Start={2},FadeIn=0, Intro=500, FadeOut=0,Mix={3}, Finish={4}, FileType=@fileType,LanguageID={5}, CategoryId={6} WHERE ID={7}",
                                artistId, MusicPathId, musica.StartAsSec, musica.MixAsSec, musica.DurationAsSec, musica.IdiomaId, musica.GeneroId, musicTrackId);
                        command.ExecuteNonQuery();
                    }

                    // This "Artist - Title.ext" form is what UpdateAudio later splits at the first
                    // " - " to recover the artist and title.
                    var destination = musica.Artist + " - " + musica.Title + extension;

                    // An existing file with the target name is left in place and not overwritten,
                    // so re-importing with a changed source updates the row but not the file. A
                    // null Artist gives a name such as " - Intro.mp3". A file copied here stays on
                    // disk even if the transaction is later rolled back.
                    if (!File.Exists(Path.Combine(MusicPath, destination)))
                    {
                        File.Copy(musica.FileName, Path.Combine(MusicPath, destination));
                        logger.Info("Audio {0} copiado com sucesso.", Path.Combine(MusicPath, destination));
                    }
                }
                
                // Commit is reached only after the file step, so a failed copy rolls back the
                // artist and track changes made above.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // After the rollback the connection stays open for the caller, but UpdateDatabase
                // stops at the rethrown exception.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateMusic, with Customers as the parent table and SPOTS as
        /// the audio table, matched by customer and Title. The file keeps its own name minus its
        /// first two characters rather than being renamed. A spot with Publicar set is also
        /// registered in each station's Sponsors table.
        /// </summary>
        private static void UpdateSpot(SqlConnection connection, AudioType spot, string AudioPath, int AudioPathId)
        {
            if (connection == null)
                throw new ArgumentException("connection é um parametro obrigatório");

            if (connection.State == ConnectionState.Closed)
                throw new Exception("SQL Server Connection is closed");

            if (spot == null)
                throw new ArgumentException("spot é um parametro obrigatório");

            // A blank path is rejected before any database work. Unlike UpdateMusic, the directory
            // is not tested again after CreateDirectory.
            if (string.IsNullOrWhiteSpace(AudioPath))
                throw new ArgumentException("AudioPath é um parametro obrigatório");

            if (!Directory.Exists(AudioPath)) System.IO.Directory.CreateDirectory(AudioPath);

            SqlTransaction transaction = connection.BeginTransaction();
            SqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Connection = connection;

            try
            {
                command.CommandText = string.Format("select count(id) As X from hd where id={0}", AudioPathId);
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    reader.Read();
                    int existente = reader.GetInt32(0);
                    reader.Close();
                    if (existente == 0)
                        throw new ArgumentException(string.Format("AudioPathId possui um valor inválido. Valor: {0}", AudioPathId));
                }

                var sql = "SELECT ID FROM Customers WHERE NAME =@name";
                command.CommandText = sql;
                command.Parameters.Clear();
                // A null Customer is stored and matched as an empty name, the same way a null
                // Artist is in UpdateMusic.
                command.Parameters.AddWithValue("@name", spot.Customer ?? string.Empty);
                reader = command.ExecuteReader();
                int customerId = 0;
                if (!reader.IsClosed)
                {
                    reader.Read();
                    if (reader.HasRows)
                        customerId = reader.GetInt32(0);
                    reader.Close();

                    if (customerId == 0)
                    {
                        sql = "INSERT INTO Customers (NAME) VALUES(@name);SELECT SCOPE_IDENTITY();";
                        command.CommandText = sql;
                        customerId = Convert.ToInt32(command.ExecuteScalar());
                    }
                }

                // Spots are matched by customer and name (Title), so a different customer's spot
                // with the same name stays as it is.
                command.CommandText = "SELECT ID FROM SPOTS WHERE NAME =@name AND CustomerID =@customerId";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", spot.Title ?? string.Empty);
                command.Parameters.AddWithValue("@customerId", customerId);
                reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    int spotId = 0;

                    reader.Read();
                    if (reader.HasRows)
                        spotId = reader.GetInt32(0);

                    reader.Close();

                    // The stored and copied file name is the source name without its first two
                    // characters, so "01Promo.mp3" becomes "Promo.mp3". A name shorter than two
                    // characters makes Substring throw, which rolls back any customer row created
                    // above.
                    string newFileName = Path.GetFileName(spot.FileName);
                    newFileName = newFileName.Substring(2, newFileName.Length - 2);

                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@fileName", newFileName);
                    command.Parameters.AddWithValue("@name", spot.Title ?? string.Empty);
                    // A null Url is stored as an empty string.
                    command.Parameters.AddWithValue("@url", spot.Url ?? string.Empty);

                    if (spotId == 0)
                    {
                        // A TipoProdutoId of 0 is replaced by the configured TIPO_PRODUTO and
                        // written back onto the caller's item. TipoVozId has no default and is
                        // stored as given in MainVoiceID, while TipoProdutoId goes to
                        // TypeOfBusinessID.
                        if (spot.TipoProdutoId == 0)
                        {
                            spot.TipoProdutoId = TIPO_PRODUTO;
                        }
                        // SELECT SCOPE_IDENTITY() runs in the same batch, so ExecuteScalar yields
                        // the new ID. UpdateOnAirDatabase needs that ID when the spot is
                        // published.
                        command.CommandText = string.Format("INSERT INTO SPOTS (Activ,PathID,CustomerID,FileName,Name,Start,Mix,Finish,Ready,TypeOfBusinessID,MainVoiceID, Url) VALUES(1,{0},{1},@fileName,@name,{2},{3},{4},1,{5},{6},@url);SELECT SCOPE_IDENTITY();",
                                AudioPathId, customerId, spot.StartAsSec,
                                spot.MixAsSec, spot.DurationAsSec, spot.TipoProdutoId, spot.TipoVozId);

                        spotId = Convert.ToInt32(command.ExecuteScalar());
                        logger.Info("Audio {0} inserido com sucesso.", spot.FileName);
                    }
                    else
                    {
                        if (spot.TipoProdutoId == 0)
                        {
                            spot.TipoProdutoId = TIPO_PRODUTO;
                        }
                        command.CommandText = string.Format("UPDATE SPOTS SET Activ=1,PathID={0},CustomerID={1},FileName=@fileName,Name=@name,Start={2},Mix={3},Finish={4},Ready=1,TypeOfBusinessID={5},MainVoiceID={6}, Url=@url WHERE ID = {7}",
                            AudioPathId, customerId, spot.StartAsSec, spot.MixAsSec, spot.DurationAsSec, spot.TipoProdutoId, spot.TipoVozId, spotId);
                        command.ExecuteNonQuery();
                        logger.Info("Audio {0} atualizado com sucesso.", spot.FileName);
                    }

                    // Publishing runs inside this method's try but over other connections, so the
                    // on-air rows it writes stay even if this transaction later rolls back. A
                    // failure at one station is logged inside UpdateOnAirDatabase and does not
                    // stop the import.
                    if (spot.Publicar)
                    {
                        UpdateOnAirDatabase(spotId, "Sponsors", "spotid", command, spot.DataInicio, spot.DataFim);
                    }
                    if (!File.Exists(Path.Combine(AudioPath, newFileName)))
                    {
                        File.Copy(spot.FileName, Path.Combine(AudioPath, newFileName));
                        logger.Info("Audio {0} copiado com sucesso.", Path.Combine(AudioPath, newFileName));
                    }
                }
                
                transaction.Commit();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateSpot, with TypeOfJingle as the parent table keyed by
        /// JingleType and JINGLES as the audio table. Jingles are matched by Title alone, not by
        /// type, so an existing jingle with the same name is updated and moved to this type.
        /// Published jingles go to each station's JinglesOnAir table.
        /// </summary>
        private static void UpdateJingle(SqlConnection connection, AudioType jingle, string AudioPath, int AudioPathId)
        {
            if (connection == null)
                throw new ArgumentException("connection é um parametro obrigatório");

            if (connection.State == ConnectionState.Closed)
                throw new Exception("SQL Server Connection is closed");

            if (jingle == null)
                throw new ArgumentException("jingle é um parametro obrigatório");

            if (string.IsNullOrWhiteSpace(AudioPath))
                throw new ArgumentException("AudioPath é um parametro obrigatório");

            if (!Directory.Exists(AudioPath)) System.IO.Directory.CreateDirectory(AudioPath);

            SqlTransaction transaction = connection.BeginTransaction();
            SqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Connection = connection;

            try
            {
                command.CommandText = string.Format("select count(id) As X from hd where id={0}", AudioPathId);
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    reader.Read();
                    int existente = reader.GetInt32(0);
                    reader.Close();
                    if (existente == 0)
                        throw new ArgumentException(string.Format("AudioPathId possui um valor inválido. Valor: {0}", AudioPathId));
                }

                var sql = "SELECT ID FROM TypeOfJingle WHERE NAME =@name";
                command.CommandText = sql;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", jingle.JingleType ?? string.Empty);
                reader = command.ExecuteReader();
                int jingleTypeId = 0;
                if (!reader.IsClosed)
                {
                    reader.Read();
                    if (reader.HasRows)
                        jingleTypeId = reader.GetInt32(0);
                    reader.Close();

                    if (jingleTypeId == 0)
                    {
                        sql = "INSERT INTO TypeOfJingle (NAME) VALUES(@name);SELECT SCOPE_IDENTITY();";
                        command.CommandText = sql;
                        jingleTypeId = Convert.ToInt32(command.ExecuteScalar());
                    }
                }

                command.CommandText = "SELECT ID FROM JINGLES WHERE NAME =@name";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", jingle.Title ?? string.Empty);
                reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    int jingleId = 0;

                    reader.Read();
                    if (reader.HasRows)
                        jingleId = reader.GetInt32(0);

                    reader.Close();

                    string newFileName = Path.GetFileName(jingle.FileName);
                    newFileName = newFileName.Substring(2, newFileName.Length - 2);

                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@fileName", newFileName);
                    command.Parameters.AddWithValue("@name", jingle.Title ?? string.Empty);

                    if (jingleId == 0)
                    {
                        // Rythm 100, Intro 0, Activ 1 and Ready 1 are fixed values. Unlike for RMs
                        // and music tracks, no date column is written.
                        command.CommandText = string.Format("INSERT INTO JINGLES (Activ,Rythm,Intro,PathID,TypeID,FileName,Name,Start,Mix,Finish,Ready) VALUES(1,100,0,{0},{1},@fileName,@name,{2},{3},{4},1);SELECT SCOPE_IDENTITY();",
                                AudioPathId, jingleTypeId, jingle.StartAsSec,
                                jingle.MixAsSec, jingle.DurationAsSec);

                        jingleId = Convert.ToInt32(command.ExecuteScalar());
                        logger.Info("Audio {0} inserido com sucesso.", jingle.Title);
                    }
                    else
                    {
                        command.CommandText = string.Format("UPDATE JINGLES SET Activ=1,Rythm=100,Intro=0,PathID={0},TypeID={1},FileName=@fileName,Name=@name,Start={2},Mix={3},Finish={4},Ready=1 WHERE ID={5}",
                            AudioPathId, jingleTypeId, jingle.StartAsSec, jingle.MixAsSec, jingle.DurationAsSec, jingleId);
                        command.ExecuteNonQuery();
                        logger.Info("Audio {0} atualizado com sucesso.", jingle.Title);
                    }

                    if (jingle.Publicar)
                    {
                        UpdateOnAirDatabase(jingleId, "JinglesOnAir", "jingleId", command, jingle.DataInicio, jingle.DataFim);
                    }
                    if (!File.Exists(Path.Combine(AudioPath, newFileName)))
                    {
                        File.Copy(jingle.FileName, Path.Combine(AudioPath, newFileName));
                        logger.Info("Audio {0} copiado com sucesso.", Path.Combine(AudioPath, newFileName));
                    }
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateJingle, with TypeOfRM keyed by RMType and the RMs table
        /// matched by Title alone. Inserts and updates both set [date] to the server's current
        /// time. Published RMs go to each station's RmsOnAir table.
        /// </summary>
        private static void UpdateRM(SqlConnection connection, AudioType rm, string AudioPath, int AudioPathId)
        {
            if (connection == null)
                throw new ArgumentException("connection é um parametro obrigatório");

            if (connection.State == ConnectionState.Closed)
                throw new Exception("SQL Server Connection is closed");

            if (rm == null)
                throw new ArgumentException("RM é um parametro obrigatório");

            if (string.IsNullOrWhiteSpace(AudioPath))
                throw new ArgumentException("AudioPath é um parametro obrigatório");

            if (!Directory.Exists(AudioPath)) System.IO.Directory.CreateDirectory(AudioPath);

            SqlTransaction transaction = connection.BeginTransaction();
            SqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Connection = connection;

            try
            {
                command.CommandText = string.Format("select count(id) As X from hd where id={0}", AudioPathId);
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    reader.Read();
                    int existente = reader.GetInt32(0);
                    reader.Close();
                    if (existente == 0)
                        throw new ArgumentException(string.Format("AudioPathId possui um valor inválido. Valor: {0}", AudioPathId));
                }

                var sql = "SELECT ID FROM TypeOfRM WHERE NAME =@name";
                command.CommandText = sql;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", rm.RMType ?? string.Empty);
                reader = command.ExecuteReader();
                int rmTypeId = 0;
                if (!reader.IsClosed)
                {
                    reader.Read();
                    if (reader.HasRows)
                        rmTypeId = reader.GetInt32(0);
                    reader.Close();

                    if (rmTypeId == 0)
                    {
                        sql = "INSERT INTO TypeOfRM (NAME) VALUES(@name);SELECT SCOPE_IDENTITY();";
                        command.CommandText = sql;
                        rmTypeId = Convert.ToInt32(command.ExecuteScalar());
                    }
                }

                command.CommandText = "SELECT ID FROM RMs WHERE NAME =@name";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", rm.Title ?? string.Empty);
                reader = command.ExecuteReader();
                if (!reader.IsClosed)
                {
                    int rmId = 0;

                    reader.Read();
                    if (reader.HasRows)
                        rmId = reader.GetInt32(0);

                    reader.Close();

                    string newFileName = Path.GetFileName(rm.FileName);
                    newFileName = newFileName.Substring(2, newFileName.Length - 2);

                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@fileName", newFileName);
                    command.Parameters.AddWithValue("@name", rm.Title ?? string.Empty);

                    if (rmId == 0)
                    {
                        command.CommandText = string.Format("INSERT INTO RMs (Activ,PathID,TypeID,FileName,Name,Start,Mix,Finish, [date]) VALUES(1,{0},{1},@fileName,@name,{2},{3},{4}, getDate());SELECT SCOPE_IDENTITY();",
                                AudioPathId, rmTypeId, rm.StartAsSec,
                                rm.MixAsSec, rm.DurationAsSec);

                        rmId = Convert.ToInt32(command.ExecuteScalar());
                        logger.Info("Audio {0} inserido com sucesso.", rm.Title);
                    }
                    else
                    {
                        command.CommandText = string.Format("UPDATE RMs SET Activ=1,PathID={0},TypeID={1},FileName=@fileName,Name=@name,Start={2},Mix={3},Finish={4}, [Date]=getDate() WHERE ID={5}",
                            AudioPathId, rmTypeId, rm.StartAsSec, rm.MixAsSec, rm.DurationAsSec, rmId);
                        command.ExecuteNonQuery();
                        logger.Info("Audio {0} atualizado com sucesso.", rm.Title);
                    }

                    if (rm.Publicar)
                    {
                        UpdateOnAirDatabase(rmId, "RmsOnAir", "rmId", command, rm.DataInicio, rm.DataFim);
                    }
                    if (!File.Exists(Path.Combine(AudioPath, newFileName)))
                    {
                        File.Copy(rm.FileName, Path.Combine(AudioPath, newFileName));
                        logger.Info("Audio {0} copiado com sucesso.", Path.Combine(AudioPath, newFileName));
                    }
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Registers one audio ID in the given table of every station database listed in
        /// RadioStations that exists on the same server. The RadioStations read uses the caller's
        /// command, so it runs inside the caller's transaction and replaces that command's text.
        /// The table and column names come from the three callers as fixed strings.
        /// </summary>
        private static void UpdateOnAirDatabase(int audioId, string audioTableName, string audioFieldName, SqlCommand command, DateTime dataInicio, DateTime dataFim)
        {
            command.CommandText = "SELECT DB FROM RadioStations order by DB";
            SqlDataReader reader = command.ExecuteReader();
            if (!reader.IsClosed)
            {
                // The OnAir connection string is a format string whose {0} receives each database
                // name. It is read once from the running process's configuration, before the loop.
                string connectionStringFormat = ConfigurationManager.ConnectionStrings["OnAir"].ConnectionString;
                while (reader.Read())
                {
                    // The name is trimmed before use, so trailing spaces in the DB column do not
                    // reach the existence check, the connection string or the log lines.
                    string databaseName = reader.GetString(0).Trim();
                    // The check runs over its own Windows-authenticated connection to the same
                    // server as the caller's connection. A station whose database is missing is
                    // skipped silently, and one whose check throws is skipped after the error is
                    // logged there.
                    if (CheckDatabaseExists(databaseName.Trim(), command.Connection.DataSource))
                    {
                        string connectionString = String.Format(connectionStringFormat, databaseName.Trim());
                        // Errors for one station are logged with the database name and swallowed.
                        // The loop moves on to the next station, and the caller never sees the
                        // error.
                        try
                        {
                            logger.Info("Atualizando DB OnAir: '{0}'", databaseName.Trim());
                            using (SqlConnection connection = new SqlConnection(connectionString))
                            {
                                connection.Open();
                                
                                if (connection != null)
                                {
                                    if (connection.State == ConnectionState.Open)
                                    {
                                        // Counts existing rows for this audio ID, so a re-import
                                        // adds no duplicate row. An existing row keeps its old
                                        // dates even if dataInicio or dataFim changed, and only a
                                        // warning is logged.
                                        string sql = String.Format("select count(*) total from {0} where {1} = {2}", audioTableName, audioFieldName, audioId);
                                        SqlCommand command2 = new SqlCommand(sql, connection);
                                        SqlDataReader reader2 = command2.ExecuteReader();
                                        if (!reader2.IsClosed)
                                        {
                                            reader2.Read();
                                            int number = reader2.GetInt32(0);
                                            reader2.Close();
                                            if (number == 0)
                                            {
                                                // The dates are written as year-month-day text with
                                                // no time part, so only the calendar date of
                                                // dataInicio and dataFim is kept.
                                                sql = string.Format("INSERT INTO {0} ({1},STARTINGDATE,ENDINGDATE) values ({2},'{3}','{4}')",
                                                    audioTableName, audioFieldName, audioId,dataInicio.ToString("yyyy-MM-dd"), dataFim.ToString("yyyy-MM-dd"));
                                                command2.CommandText = sql;
                                                command2.ExecuteNonQuery();
                                                logger.Info("Audio com ID '{0}', atualizado com sucesso na tabela '{1}' do DB OnAir '{2}'.", audioId, audioTableName, databaseName.Trim());
                                            }
                                            else
                                            {
                                                logger.Warn("Audio com ID '{0}', já existe na tabela '{1}' do DB OnAir '{2}'.", audioId, audioTableName, databaseName.Trim());
                                            }
                                        }
                                        command2.Dispose();
                                        connection.Close();
                                        connection.Dispose();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = String.Format("Erro ao acessar banco OnAir '{0}'. Erro: {1}", databaseName, ex.Message);
                            logger.Error(message);
                        }
                    }
                }
                // Closing the reader frees the caller's connection for the Commit that each caller
                // runs next.
                if (!reader.IsClosed)
                    reader.Close();
            }
        }

        /// <summary>
        /// Returns true only when sys.databases on DataSource has a row with this name and a
        /// positive database_id. It connects with Windows authentication whatever credentials the
        /// caller's connection string uses, so the process account needs access to that server. A
        /// null name is searched as an empty string, and any error is logged and reported as false.
        /// </summary>
        private static bool CheckDatabaseExists(string databaseName, string DataSource)
        {
            bool result = false;
            try
            {
                using (SqlConnection connection = new SqlConnection(string.Format("server={0};Trusted_Connection=yes", DataSource)))
                {
                    string sql = "SELECT database_id FROM sys.databases WHERE Name = @name";
                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@name", databaseName ?? string.Empty);
                        connection.Open();
                        // ExecuteScalar returns null when no row matches, which leaves databaseID
                        // at 0 and the result false.
                        object resultObj = command.ExecuteScalar();
                        Int32 databaseID = 0;
                        if (resultObj != null)
                        {
                            int.TryParse(resultObj.ToString(), out databaseID);
                        }
                        connection.Close();
                        result = (databaseID > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = false;
            }
            return result;
        }

        #endregion

        #region GetDatabase

        /// <summary>
        /// Returns active categories (ACTIV = 1) ordered by name, with names trimmed, from the
        /// DigitalRM database of the running process's configuration. Errors are logged and
        /// rethrown, so a caller never receives a partial list. These rows share the CategoryId
        /// column that UpdateMusic fills from GeneroId.
        /// </summary>
        public static IList<Category> GetCategories()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
            List<Category> categories = new List<Category>();
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    string sql = "SELECT ID, NAME, ACTIV FROM CATEGORIES WHERE ACTIV =1 ORDER BY NAME";
                    c.Open();
                    SqlCommand command = new SqlCommand(sql, c);
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        categories.Add(new Category
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1).Trim(),
                            Activ = reader.GetInt32(2),
                        });
                    }
                    reader.Close();
                    reader.Dispose();
                    command.Dispose();
                    c.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
            return categories;
        }
        /// <summary>
        /// Same pattern as GetCategories, over the active rows of Languages. UpdateMusic writes
        /// IdiomaId into the LanguageID column of MUSICTRACKS.
        /// </summary>
        public static IList<Language> GetLanguage()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
            List<Language> languages = new List<Language>();
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    string sql = "SELECT ID, NAME, ACTIV FROM Languages WHERE ACTIV =1 ORDER BY NAME";
                    c.Open();
                    SqlCommand command = new SqlCommand(sql, c);
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        languages.Add(new Language
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1).Trim(),
                            Activ = reader.GetInt32(2),
                        });
                    }
                    reader.Close();
                    reader.Dispose();
                    command.Dispose();
                    c.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
            return languages;
        }
        /// <summary>
        /// Same pattern as GetCategories, over TypeOfBusiness. UpdateSpot writes TipoProdutoId into
        /// the TypeOfBusinessID column of SPOTS.
        /// </summary>
        public static IList<TypeOfBusiness> GetTypeOfBusiness()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
            List<TypeOfBusiness> typesOfBusiness = new List<TypeOfBusiness>();
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    string sql = "SELECT ID, NAME, ACTIV FROM TypeOfBusiness WHERE ACTIV =1 ORDER BY NAME";
                    c.Open();
                    SqlCommand command = new SqlCommand(sql, c);
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        typesOfBusiness.Add(new TypeOfBusiness
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1).Trim(),
                            Activ = reader.GetInt32(2),
                        });
                    }
                    reader.Close();
                    reader.Dispose();
                    command.Dispose();
                    c.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
            return typesOfBusiness;
        }
        /// <summary>
        /// Same pattern as GetCategories, over Voices. UpdateSpot writes TipoVozId into the
        /// MainVoiceID column of SPOTS.
        /// </summary>
        public static IList<Voices> GetVoices()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
            List<Voices> voices = new List<Voices>();
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    string sql = "SELECT ID, NAME, ACTIV FROM Voices WHERE ACTIV =1 ORDER BY NAME";
                    c.Open();
                    SqlCommand command = new SqlCommand(sql, c);
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        voices.Add(new Voices
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1).Trim(),
                            Activ = reader.GetInt32(2),
                        });
                    }
                    reader.Close();
                    reader.Dispose();
                    command.Dispose();
                    c.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
            return voices;
        }
        /// <summary>
        /// Lists every HD row ordered by path, with no ACTIV filter, reading the four type columns
        /// as integers. An empty argument selects the configured DigitalRM connection string, and
        /// any other value is used as given. A null argument throws on .Length. HD is the table
        /// whose IDs the import methods check before writing.
        /// </summary>
        public static IList<AudioFolder> GetAudioFolder(string _connectionString = "")
        {
            string connectionString = _connectionString.Length == 0 ? ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString : _connectionString;
            List<AudioFolder> list = new List<AudioFolder>();
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    string sql = "SELECT ID, PATH, MUSIC,JINGLES, SPOTS, RMS FROM HD ORDER BY PATH";
                    c.Open();
                    SqlCommand command = new SqlCommand(sql, c);
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        list.Add(new AudioFolder
                        {
                            Id = reader.GetInt32(0),
                            Path = reader.GetString(1).Trim(),
                            Music = reader.GetInt32(2),
                            Jingles = reader.GetInt32(3),
                            Spots = reader.GetInt32(4),
                            RMs = reader.GetInt32(5),
                        });
                    }
                    reader.Close();
                    reader.Dispose();
                    command.Dispose();
                    c.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
            return list;
        }
        /// <summary>
        /// Returns the distinct URL values of SPOTS in order. The DBNull test comes before
        /// GetString, so NULL rows are skipped without error. Because UpdateSpot stores a null Url
        /// as an empty string, the list can contain an empty entry alongside real URLs.
        /// </summary>
        public static IList<string> GetUrlFromSpots()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
            List<string> list = new List<string>();
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    string sql = "SELECT DISTINCT URL FROM SPOTS ORDER BY URL";
                    c.Open();
                    SqlCommand command = new SqlCommand(sql, c);
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        if (reader["URL"] != DBNull.Value)
                        {
                            list.Add(reader.GetString(0).Trim());
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    command.Dispose();
                    c.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
            }
            return list;
        }
        /// <summary>
        /// Finds the audio's file among Jingles, RMS, Spots, MusicTracks and each station's
        /// VoiceInserts, in that order, and rewrites the timing of the first match. The first four
        /// tables are searched on the DigitalRM connection. VoiceInserts is searched in every
        /// station database on that server, with _onAirConnectionString used as the format string,
        /// without falling back to the configured OnAir string. A file found nowhere changes
        /// nothing and raises no error. The AudioType's Id is overwritten with the matched row's
        /// ID.
        /// </summary>
        public static void UpdateAudio(AudioType audio, string _connectionString = "", string _onAirConnectionString = "")
        {
            string connectionString = _connectionString.Trim().Length == 0 ? ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString : _connectionString;

            // Only the bare file name is compared, so the folder in audio.FileName does not
            // matter. For spots, jingles and RMs it must equal the stored FileName, which the
            // import wrote without the source's first two characters.
            string fileName = Path.GetFileName(audio.FileName);
            string[] tabelas = { "Jingles", "RMS", "Spots", "MusicTracks", "VoiceInserts" };
            logger.Info("Updating file {0}", audio.FileName);
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                try
                {
                    c.Open();
                    foreach (string table in tabelas)
                    {
                        // VoiceInserts is last in the list, so it is reached only when no
                        // DigitalRM table has matched.
                        if (table.Equals("VoiceInserts"))
                        {
                            string sql = "SELECT DB FROM RadioStations order by DB";
                            SqlCommand command = new SqlCommand(sql, c);
                            SqlDataReader reader = command.ExecuteReader();
                            if (!reader.IsClosed)
                            {
                                while (reader.Read())
                                {
                                    string databaseName = reader.GetString(0).Trim();
                                    // CheckDatabaseExists and the station query each use their own
                                    // connection, so the reader over RadioStations can stay open
                                    // on c in the meantime.
                                    if (CheckDatabaseExists(databaseName.Trim(), c.DataSource))
                                    {
                                        string connectionStringOnAir = String.Format(_onAirConnectionString, databaseName.Trim());
                                        using (SqlConnection connection = new SqlConnection(connectionStringOnAir))
                                        {
                                            connection.Open();
                                            string sql2 = String.Format("SELECT ID FROM {0} WHERE FILENAME=@fileName", table);
                                            SqlCommand command2 = new SqlCommand(sql2, connection);
                                            command2.Parameters.AddWithValue("@fileName", fileName ?? string.Empty);
                                            SqlDataReader reader2 = command2.ExecuteReader();
                                            if (!reader2.IsClosed)
                                            {
                                                if (reader2.HasRows)
                                                {
                                                    reader2.Read();
                                                    int id = reader2.GetInt32(0);
                                                    reader2.Close();
                                                    if (id > 0)
                                                    {
                                                        audio.Id = id;
                                                        UpdateTakesTime(connection, audio);
                                                        // This break leaves only the loop over stations, at
                                                        // the first station with a match. The outer loop
                                                        // then ends because VoiceInserts is the last table.
                                                        break;
                                                    }
                                                }
                                            }
                                            // The reader is still open here only when no match was
                                            // found, since the match path closes it before
                                            // updating.
                                            if (!reader2.IsClosed)
                                            {
                                                reader2.Close();
                                            }
                                            reader2.Dispose();
                                            command2.Dispose();
                                            if (connection != null)
                                            {
                                                if (connection.State == ConnectionState.Open)
                                                    connection.Close();
                                            }
                                        }
                                    }
                                }
                                if (!reader.IsClosed)
                                {
                                    reader.Close();
                                    reader.Dispose();
                                }
                                command.Dispose();
                            }
                        }
                        else if (table.Equals("MusicTracks"))
                        {
                            // Music rows have no file name, so the artist and title are rebuilt
                            // from the "Artist - Title.ext" name used on import. Names without
                            // " - " are not looked up.
                            if (Path.GetFileNameWithoutExtension(fileName).Contains(" - "))
                            {
                                string extension = Path.GetExtension(audio.FileName);
                                string[] nomes = Path.GetFileNameWithoutExtension(fileName).Split(new[] { " - " }, 2, StringSplitOptions.None);
                                // For example, "Queen - Radio Ga Ga.mp3" gives "Queen" and "Radio
                                // Ga Ga". The name is split at the first " - " only, so a '-' in
                                // the artist or a " - " in the title is kept.
                                string title = nomes[1].Trim();
                                // Matching needs the title, the dotted extension that UpdateMusic
                                // stored as FileType, and an artist row with the exact name. A
                                // track imported with a different extension is not found.
                                string sql = String.Format("SELECT ID FROM {0} WHERE Title=@title and FileType=@fileType and ArtistID IN (SELECT ID FROM Artists WHERE Name=@artist)", table);
                                SqlCommand command = new SqlCommand(sql, c);
                                command.Parameters.AddWithValue("@title", title);
                                command.Parameters.AddWithValue("@fileType", extension);
                                command.Parameters.AddWithValue("@artist", nomes[0].Trim());
                                SqlDataReader reader = command.ExecuteReader();
                                if (!reader.IsClosed)
                                {
                                    if (reader.HasRows)
                                    {
                                        reader.Read();
                                        int id = reader.GetInt32(0);
                                        reader.Close();
                                        if (id > 0)
                                        {
                                            audio.Id = id;
                                            // The break ends the search over tables, so the
                                            // station databases are not queried once a music track
                                            // has matched.
                                            UpdateAudioTime(c, table, audio);
                                            break;
                                        }
                                    }
                                }
                                if (!reader.IsClosed)
                                {
                                    reader.Close();
                                }
                                reader.Dispose();
                                command.Dispose();
                            }
                        }
                        else
                        {
                            // Jingles, RMS and Spots are matched on FILENAME alone. The first
                            // table with a positive ID wins, so a name present in several tables
                            // updates only the earliest one in the list.
                            string sql = String.Format("SELECT ID FROM {0} WHERE FILENAME=@fileName", table);
                            SqlCommand command = new SqlCommand(sql, c);
                            command.Parameters.AddWithValue("@fileName", fileName ?? string.Empty);
                            SqlDataReader reader = command.ExecuteReader();
                            if (!reader.IsClosed)
                            {
                                if (reader.HasRows)
                                {
                                    reader.Read();
                                    int id = reader.GetInt32(0);
                                    reader.Close();
                                    if (id > 0)
                                    {
                                        audio.Id = id;
                                        UpdateAudioTime(c, table, audio);
                                        break;
                                    }
                                }
                            }
                            if (!reader.IsClosed)
                            {
                                reader.Close();
                            }
                            reader.Dispose();
                            command.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    throw;
                }
                finally
                {
                    // The finally closes the connection on both the success and failure paths,
                    // before the using block disposes it.
                    if (c != null)
                    {
                        if (c.State == ConnectionState.Open)
                            c.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sets START, MIX and FINISH from the audio's values and resets [DATE] to the server's
        /// time on the row with audio.Id. It returns true when at least one row changed. It returns
        /// false, with a log entry, when the ID is not found or the connection is null or not open.
        /// SQL errors are thrown rather than turned into false.
        /// </summary>
        private static bool UpdateAudioTime(SqlConnection connection, string tableName, AudioType audio)
        {
            if (connection != null)
            {
                if (connection.State == ConnectionState.Open)
                {

                    string query = String.Format("UPDATE {0} SET START={1}, MIX={2}, FINISH={3}, [DATE]=getDate() WHERE ID={4}", tableName, audio.StartAsSec, audio.MixAsSec, audio.DurationAsSec, audio.Id);
                    SqlCommand command = new SqlCommand(query, connection);
                    int result = command.ExecuteNonQuery();
                    if (command != null)
                    {
                        command.Dispose();
                    }
                    if (result > 0)
                    {
                        logger.Info("Audio '{0}' updated on table '{1}' with ID {2}.", audio.FileName, tableName, audio.Id);
                        return true;
                    }
                    else
                    {
                        logger.Info("Audio '{0}' not updated. Id={1} not found on table '{2}'.", audio.FileName, audio.Id, tableName);
                        return false;
                    }
                }
                else
                {
                    logger.Error("SQL Connection is closed. DataSource: {0}", connection.DataSource);
                    return false;
                }
            }
            else
            {
                logger.Error("SQL Connection is null.");
                return false;
            }
        }

        /// <summary>
        /// Works like UpdateAudioTime but on the VOICEINSERTS table of a station database, through
        /// the station's own connection. It writes only START and FINISH and leaves MIX and any
        /// date column untouched.
        /// </summary>
        private static bool UpdateTakesTime(SqlConnection connection, AudioType audio)
        {
            if (connection != null)
            {
                if (connection.State == ConnectionState.Open)
                {

                    string query = String.Format("UPDATE VOICEINSERTS SET START={0}, FINISH={1} WHERE ID={2}", audio.StartAsSec, audio.DurationAsSec, audio.Id);
                    SqlCommand command = new SqlCommand(query, connection);
                    int result = command.ExecuteNonQuery();
                    if (command != null)
                    {
                        command.Dispose();
                    }
                    if (result > 0)
                    {
                        logger.Info("Audio '{0}' updated on table 'VOICEINSERTS' with ID {1}.", audio.FileName, audio.Id);
                        return true;
                    }
                    else
                    {
                        logger.Info("Audio '{0}' not updated. Id={1} not found on table 'VOICEINSERTS'.", audio.FileName, audio.Id);
                        return false;
                    }
                }
                else
                {
                    logger.Error("SQL Connection is closed. DataSource: {0}", connection.DataSource);
                    return false;
                }
            }
            else
            {
                logger.Error("OnAir SQL Connection is null.");
                return false;
            }
        }
        #endregion

    }

}
