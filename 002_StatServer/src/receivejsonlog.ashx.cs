/*
 * Receives an encrypted JSON list of session records, decrypts it, and stores each record in a SQL
 * Server Compact table under the current time group. The database work runs while holding
 * MachineLock, so only one holder at a time writes. Each record updates the row matching its
 * group, domain, user and host, or inserts a new row. Rows older than the configured tidyafter
 * days are then deleted.
 */
namespace StatServer
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.IO;
    using System.Web;

    using Utilities.Encryption;
    using Newtonsoft.Json;

    public class receivejsonlog : IHttpHandler
    {
        /// <summary>
        /// Last id given to an inserted row. It is static, so it persists across requests within
        /// the application domain.
        /// </summary>
        private static long lastid = 0;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            var json = new StreamReader(context.Request.InputStream).ReadToEnd();
            var key = ConfigurationManager.AppSettings["aeskey"];
            // The salt is the key followed by today's year, month and day as unpadded numbers
            // (month 3, day 5 appends "35" after the year), so both ends must agree on the date.
            json = AESEncryption.Decrypt(json, key, key + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day, "SHA1", 2, ConfigurationManager.AppSettings["aesvector"], 256);
            List<tsdetails> list = JsonConvert.DeserializeObject<List<tsdetails>>(json);

            // Computed once, so every record in this request shares one group.
            long currentgroup = globals.getgroup(DateTime.Now);

            // "okay" is written before any database work. If that work throws, the response is
            // cleared and replaced with the error text.
            context.Response.Write("okay");

            try
            {
                // Waits up to ten seconds for the lock. A timeout throws TimeoutException before
                // the connection opens, so no rows are written.
                using (MachineLock l = new MachineLock(10000))
                {
                    using (SqlCeConnection conn = new SqlCeConnection(ConfigurationManager.ConnectionStrings["log"].ConnectionString))
                    {
                        conn.Open();

                        foreach (var row in list)
                        {
                            this.writetodb(conn, row.host, currentgroup, row.domain, row.username, row.clientname, row.state);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("Error: " + ex.Message);
            }
        }

        public bool writetodb(SqlCeConnection conn, string host, long group, string domain, string username, string clientname, string state)
        {
            // Records in these states, compared without case, are skipped and return false.
            if (state.ToLower() == "connected" || state.ToLower() == "connectquery" || state.ToLower() == "idle" || state.ToLower() == "reset")
            {
                return false;
            }

            bool writetodb = false;

            // Client name is not part of the match, so a matching row's client name is overwritten
            // by the update.
            SqlCeCommand cmd = new SqlCeCommand("select top 1 [id] from [logdata] where [group] = @group and domain = @domain and username = @username and host = @host", conn);
            cmd.Parameters.Add("group", SqlDbType.BigInt).Value = group;
            cmd.Parameters.Add("domain", SqlDbType.NVarChar).Value = domain;
            cmd.Parameters.Add("username", SqlDbType.NVarChar).Value = username;
            cmd.Parameters.Add("clientname", SqlDbType.NVarChar).Value = clientname;
            cmd.Parameters.Add("host", SqlDbType.NVarChar).Value = host;
            object id = cmd.ExecuteScalar();

            // ExecuteScalar returns null when no row matches, which sends the record to the insert
            // branch.
            if (id != null)
            {
                var registercmd = new SqlCeCommand("UPDATE [logdata] set ts = @ts, [group] = @group, domain = @domain, username = @username, clientname = @clientname, state = @state, host = @host where id = @id", conn);
                registercmd.Parameters.Add("id", SqlDbType.BigInt).Value = (long)id;
                registercmd.Parameters.Add("ts", SqlDbType.DateTime).Value = DateTime.Now;
                registercmd.Parameters.Add("group", SqlDbType.BigInt).Value = group;
                registercmd.Parameters.Add("domain", SqlDbType.NVarChar).Value = domain;
                registercmd.Parameters.Add("username", SqlDbType.NVarChar).Value = username;
                registercmd.Parameters.Add("clientname", SqlDbType.NVarChar).Value = clientname;
                registercmd.Parameters.Add("state", SqlDbType.NVarChar).Value = state;
                registercmd.Parameters.Add("host", SqlDbType.NVarChar).Value = host;
                registercmd.ExecuteNonQuery();
            }
            else
            {
                // The id is the clock tick count but never less than lastid + 1. If lastid is 100
                // and Ticks reads 90, the row gets 101.
                var registercmd = new SqlCeCommand("INSERT INTO [logdata] ([id],[ts],[group],[domain],[username],[clientname],[state],[host]) VALUES (@id, @ts, @group, @domain, @username, @clientname, @state, @host)", conn);
                // Rows written within one clock tick still get ids of their own
                lastid = Math.Max(DateTime.Now.Ticks, lastid + 1);
                registercmd.Parameters.Add("id", SqlDbType.BigInt).Value = lastid;
                registercmd.Parameters.Add("ts", SqlDbType.DateTime).Value = DateTime.Now;
                registercmd.Parameters.Add("group", SqlDbType.BigInt).Value = group;
                registercmd.Parameters.Add("domain", SqlDbType.NVarChar).Value = domain;
                registercmd.Parameters.Add("username", SqlDbType.NVarChar).Value = username;
                registercmd.Parameters.Add("clientname", SqlDbType.NVarChar).Value = clientname;
                registercmd.Parameters.Add("state", SqlDbType.NVarChar).Value = state;
                registercmd.Parameters.Add("host", SqlDbType.NVarChar).Value = host;
                registercmd.ExecuteNonQuery();
            }

            // Runs after every stored record. With tidyafter set to 7, rows stamped more than
            // seven days before now are deleted.
            var cmdtidy = new SqlCeCommand("delete from [logdata] where ts < @lower", conn);
            cmdtidy.Parameters.Add("lower", SqlDbType.DateTime).Value = DateTime.Now.AddDays(0 - int.Parse(ConfigurationManager.AppSettings["tidyafter"]));
            cmdtidy.ExecuteNonQuery();

            // Reached only after the row is stored and the tidy has run.
            writetodb = true;

            return writetodb;
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
