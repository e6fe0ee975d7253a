/*
 * Creates licenses in a MySQL schema where each LICENSE row holds a seat COUNT and each CODES row
 * points at one license through LICENSE_ID. The public operations first ask the database with
 * db.HasCode whether a code exists, then run parameterized inserts through db.ExecuteNonQuery,
 * write an event with db.Log, and return result objects instead of throwing. Insert writes the
 * LICENSE row first because its auto-increment id is needed for the CODES row. Update hangs
 * another code on an existing license, and Extend rewrites the count. Insert, Extend and Update
 * close the connection in their finally blocks.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using static RalbeTia.DataBase;

namespace RalbeTia
{
    public class Brametix2024LicFactory : LicenseFactory
    {
        /// <summary>
        /// All operations go through this database. It stays null when the second constructor
        /// receives something that is not a MySqlDataBase.
        /// </summary>
        MySqlDataBase db;

        public Brametix2024LicFactory()
        {
            db = new BrametixMySQL2024(new DnsAddress2024(), DatabaseAuth.DB2024Schema2019());

        }
        public Brametix2024LicFactory(DataBase dataBase)
        {
            // The pattern test comes before the cast, so a different DataBase subtype leaves db
            // unassigned instead of throwing InvalidCastException.
            if (dataBase is MySqlDataBase == false) return;
            db = (MySqlDataBase)dataBase;
        }
        /// <summary>
        /// Returns eAlreadyInDatabase without creating anything when the code already exists.
        /// Otherwise it creates one license with count seats and links the code to it. For example,
        /// Insert("ABC", 3) writes LICENSE(COUNT=3), gets id 42 back, then writes CODES("ABC", 42).
        /// </summary>
        public DBCodeInsertResult Insert(string code, int count = 1)
        {
            try
            {
                if (db.HasCode(code))
                {
                    db.Log(DataBase.DBEvents.CODE_PREVIOUSLY_IN_DB, code);
                    return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eAlreadyInDatabase);
                }
                // Stat is eOk only when the LICENSE insert reported at least one affected row,
                // which guarantees LicId holds a real id.
                var rcreate = createLicense(count);
                DBCodeInsertResult rinsert;
                if (rcreate.Stat == DataBase.ConectionStatus.eOk)
                {
                    rinsert = insertCode(rcreate.LicId, code);
                    db.Log(DBEvents.NEWLICENSECREATED, code);
                }
                else
                {
                    rinsert = new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eUnknown);
                    db.Log(DBEvents.FAILED_TO_INSERT, code);
                }
                return rinsert;
            }
            catch (MySqlException ex)
            {
                return new DBCodeInsertResult(ex);
            }
            catch (Exception ex)
            {
                return new DBCodeInsertResult(ex);
            }
            finally
            {
                // Runs after every exit path, including the early duplicate return and the caught
                // exceptions.
                db.Disconnect();
            }
        }

        /// <summary>
        /// Catches only MySqlException. Any other exception reaches the caller's catch blocks.
        /// </summary>
        DBCreateLicenseResult createLicense(int count)
        {
            try
            {

                MySqlCommand cmd = new MySqlCommand();
                cmd.CommandText = "INSERT INTO LICENSE ( COUNT ) VALUES( ?COUNT )";
                cmd.Parameters.Add("?COUNT", MySqlDbType.UInt32).Value = count;
                if (db.ExecuteNonQuery(cmd) > 0)
                {
                    // LastInsertedId is the auto-increment id the server generated for this
                    // INSERT, narrowed from long to int.
                    return new DBCreateLicenseResult((int)cmd.LastInsertedId);
                }
                return new DBCreateLicenseResult(DataBase.ConectionStatus.eUnexpectedError);
            }
            catch (MySqlException ex)
            {
                return new DBCreateLicenseResult(ex);
            }

        }
        /// <summary>
        /// Returns IsOK when the CODES row was written and eUnknown when no row was affected. A
        /// MySqlException is wrapped in the result.
        /// </summary>
        DBCodeInsertResult insertCode(int LicId, string code)
        {

            try
            {

                MySqlCommand cmd = new MySqlCommand();
                cmd.CommandText = "INSERT INTO CODES ( Code, LICENSE_ID  ) VALUES(?Code,?LICENSE_ID)";
                cmd.Parameters.Add("?Code", MySqlDbType.VarChar).Value = code;
                cmd.Parameters.Add("?LICENSE_ID", MySqlDbType.UInt32).Value = LicId;
                if (db.ExecuteNonQuery(cmd) > 0)
                    return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.IsOK);
                return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eUnknown);
            }
            catch (MySqlException ex)
            {
                return new DBCodeInsertResult(ex);
            }
        }

        /// <summary>
        /// Sets COUNT to qnt rather than adding to it: a license with COUNT 3 extended with qnt 5
        /// ends with COUNT 5. An unknown code is logged as FAILED_TO_EXTEND and returns eUnknown.
        /// </summary>
        public DBCodeInsertResult Extend(string code, uint qnt)
        {
            try
            {

                if (!db.HasCode(code))
                {
                    db.Log(DataBase.DBEvents.FAILED_TO_EXTEND, code);
                    return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eUnknown);
                }
                // Resolves the license the code belongs to, whose ID selects the row to update.
                DBLicense Licence = db.GetLicenseByCode(code);

                MySqlCommand cmd = new MySqlCommand();
                cmd.CommandText = @"UPDATE `LICENSE` SET `COUNT` = '" + qnt + "' WHERE `LICENSE`.`LICENSE_ID` = '" + Licence.ID + "'";
                db.ExecuteNonQuery(cmd);
                return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.IsOK);
            }
            catch (MySqlException ex)
            {
                return new DBCodeInsertResult(ex);
            }
            finally
            {
                db.Disconnect();
            }
        }
        

        /// <summary>
        /// Adds newcode as an extra CODES row sharing oldcode's license, and leaves the oldcode row
        /// in place. The checks run in order: a missing oldcode gives eLicenseNotFound, then an
        /// existing newcode gives eAlreadyInDatabase.
        /// </summary>
        public DBUpdateResult Update(string oldcode, string newcode)
        {
            try
            {

                if (!db.HasCode(oldcode))
                {
                    db.Log(DataBase.DBEvents.FAILED_TO_UPDATE, oldcode);
                    return new DBUpdateResult(DBUpdateResult.DBUpdateStatus.eLicenseNotFound);
                }
                if (db.HasCode(newcode))
                {
                    db.Log(DataBase.DBEvents.CODE_PREVIOUSLY_IN_DB, newcode);
                    return new DBUpdateResult(DBUpdateResult.DBUpdateStatus.eAlreadyInDatabase);
                }
                
                DBLicense Licence = db.GetLicenseByCode(oldcode);
                var res = insertCode(Licence, newcode);
                if (res.Status != DBCodeInsertResult.DBInsertStatus.IsOK) return new DBUpdateResult(DBUpdateResult.DBUpdateStatus.eUnknown);
                return new DBUpdateResult(DBUpdateResult.DBUpdateStatus.IsOK);
            }
            catch (MySqlException ex)
            {
                return new DBUpdateResult(ex);
            }
            finally
            {
                db.Disconnect();
            }
        }

        /// <summary>
        /// Same insert as the int overload but takes the id from lic. It has no catch, so failures
        /// surface in Update's MySqlException handler.
        /// </summary>
        DBCodeInsertResult insertCode(DBLicense lic, string code)
        {

           
                MySqlCommand cmd = new MySqlCommand();
                cmd.CommandText = "INSERT INTO CODES ( Code, LICENSE_ID  ) VALUES(?Code,?LICENSE_ID)";
                cmd.Parameters.Add("?Code", MySqlDbType.VarChar).Value = code;
                cmd.Parameters.Add("?LICENSE_ID", MySqlDbType.UInt32).Value = lic.ID;
                if (db.ExecuteNonQuery(cmd) > 0)
                    return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.IsOK);
            return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eUnknown);

        }

        /// <summary>
        /// Creates one license with COUNT 1 and attaches every code in the list to it, without
        /// checking for duplicates first. The result reflects only the last code processed, while
        /// each failure is recorded through Log. An empty list still creates the license and
        /// returns a result built from ConectionStatus.eOk.
        /// </summary>
        public DBCodeInsertResult InsertAsSingleLicense(List<string> codes)
        {

            try
            {
                DBCreateLicenseResult rcreate = createLicense(1);
                if (rcreate.Stat!=DataBase.ConectionStatus.eOk) return new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eUnknown);
                var rinsert = new DBCodeInsertResult(DataBase.ConectionStatus.eOk);
                foreach (var code in codes)
                {
                    rinsert = insertCode(rcreate.LicId, code);
                    if (rinsert.Status == DBCodeInsertResult.DBInsertStatus.IsOK)
                    {
                        db.Log(DBEvents.NEWLICENSECREATED, code);
                    }
                    else
                    {
                        rinsert = new DBCodeInsertResult(DBCodeInsertResult.DBInsertStatus.eUnknown);
                        db.Log(DBEvents.FAILED_TO_INSERT, code);
                    }
                }
                return rinsert;
            }
            catch (MySqlException ex)
            {
                return new DBCodeInsertResult(ex);
            }
            catch (Exception ex)
            {
                return new DBCodeInsertResult(ex);
            }
        }
    }
}
