using System;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Threading;
using System.ServiceProcess;

namespace MetPPromo 
{
    /// <summary>
    /// Reads the company list from MetPPromo.xml and repeatedly runs PREPARAARTICOLIPROMO on each
    /// database on a background thread.
    /// </summary>
    public class ElabPromo
    {
        
        protected String par = string.Empty;
        protected bool isDisposed = false;
        protected bool mustStop = false;
        protected Thread tPdati;


        /// <summary>
        /// The argument is ignored; the company list comes only from the XML file.
        /// </summary>
        public ElabPromo(String[] par)
        {
            
        }

        public virtual bool ElaboraPromozioni()
        {
            bool risultato = false;
            try
            {
                XmlDocument promoPar = new XmlDocument();

                // The settings file must sit beside the executable; if it is missing or malformed
                // the catch returns false and no worker starts.
                promoPar.Load(System.Windows.Forms.Application.StartupPath + "\\MetPPromo.xml");
                // Each child of the root element must carry at least four attributes, read by
                // position as server, user, password and database; attribute names are not
                // checked.
                // A declaration before the root and comments between the companies are skipped.
                foreach (XmlElement aziendaPar in promoPar.DocumentElement.SelectNodes("*"))
                {
                    // Companies are joined with "|" and fields with ";", e.g. two entries give
                    // "s1;u1;p1;db1|s2;u2;p2;db2". A value containing either character would shift
                    // the later fields.
                    if(par.Length>0){
                        par+= "|";
                    }
                    par += aziendaPar.Attributes[0].Value + ";" + aziendaPar.Attributes[1].Value + ";" + aziendaPar.Attributes[2].Value + ";" + aziendaPar.Attributes[3].Value;
                }
                
                // The loop runs on its own thread so this method returns right after start.
                tPdati = new Thread(new ParameterizedThreadStart(EseguiPreparazioneDati));
                tPdati.Start(par);
                risultato = true;
            }
            catch
            {
                
            }
            return risultato;
        }

        ~ElabPromo()
        {
            // if we get here this is an unlikey path,
            // the object should already have been disposed
            // by the class that instantiates this object
            Dispose();
        }


        public virtual void Dispose()
        {
            // I'm sure that only once will be invoked
            if (!isDisposed)
            {
                // kill thread
                if (tPdati != null)
                {
                    // Abort only applies to a thread that is still running; a finished thread is
                    // just released.
                    if (tPdati.IsAlive)
                    {
                        tPdati.Abort();
                    }
                    tPdati = null;
                }

                // Set last so a repeat call, including the one from the finalizer, skips the
                // abort.
                isDisposed = true;
            }
        }
        
            // Chiusura e uscita dei Threads
        public virtual void Stop()
        {

            if (tPdati != null)

            {

                // A live thread gets the flag and the abort, also while it sleeps inside the loop
                // (WaitSleepJoin); a finished one is just released here.
                if (tPdati.IsAlive)
                   {

                    // Indica che si deve fermare, un attimo prima di invocare l'abort uno dei due thread alla prossima occasione si ferma

                    mustStop = true;

                    // Di sicurezza aspetto un po, non si sa mai

                    Thread.Sleep(1000);
                    try
                       {

                           // Termino i thread

                           tPdati.Abort();   

                       }
                    catch (ThreadAbortException)
                      {

                      }
                       }

                // Cleared in both cases, so a later Dispose finds nothing to abort.
                tPdati = null;

               }

        }

        // da questo metodo in poi passerò sempre delle stringhe composte in questo modo :
        // servervetraina ; utente ; password ; database | .... 
        private delegate void EseguiSp();
        protected virtual void EseguiPreparazioneDati(object stringaDitte)
        {
            // The file name joins the numbers without padding, e.g. 2011, 1, 12 gives
            // "2011112.log", the same as 2011, 11, 2. It is chosen once, so a long run keeps
            // writing to the start day's file.
            // A restart on the same day appends to that day's file.
            StreamWriter sw = new StreamWriter(System.Windows.Forms.Application.StartupPath + "\\" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + ".log", true);
            sw.AutoFlush = true;

            try
            {
                // Repeats over all companies until Stop sets the flag; there is no pause between
                // rounds other than the per-call sleeps.
                while (!mustStop)
                {
                    String[] par = ((string)(stringaDitte)).Split('|');
                    foreach (string cnn in par)
                    {
                        // An entry with fewer than four fields throws inside the delegate, is
                        // logged, and the next company is still processed.
                        string[] elConnessione = cnn.Split(';');

                        EseguiSp eQuery = delegate()
                        {
                            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
                            csb.DataSource = elConnessione[0];
                            csb.UserID = elConnessione[1];
                            csb.Password = elConnessione[2];
                            csb.InitialCatalog = elConnessione[3];
                            SqlConnection cnn1 = new SqlConnection(csb.ConnectionString);
                            try
                            {
                                // The 700 ms pauses pace the connections and the per-promotion
                                // calls against each server.
                                Thread.Sleep(700);
                                cnn1.Open();
                                try
                                {

                                    if (cnn1.State == ConnectionState.Open)
                                    {
                                        DataSet dSet = new DataSet();

                                        SqlDataAdapter dAdapter = new SqlDataAdapter("Select PROGRESSIVO,TIPO From TP_PROMOZIONI_TESTE", cnn1);
                                
                                        dAdapter.Fill(dSet);
                                       

                                        // Scorri tutte le righe di TP_Promozioni e aggiornale una alla volta
                                        foreach (DataRow item in dSet.Tables[0].Rows)
                                        {
                                            Thread.Sleep(700);

                                            // The cast requires PROGRESSIVO to come back as
                                            // decimal and TIPO as smallint; another type throws
                                            // and skips the rest of that database.
                                            decimal p = (decimal)item["PROGRESSIVO"];

                                            SqlCommand cmd = new SqlCommand("PREPARAARTICOLIPROMO", cnn1);

                                            cmd.CommandType = CommandType.StoredProcedure;

                                            // Progressivo

                                            SqlParameter sqlPar1 = new SqlParameter("@PPROMO", SqlDbType.Decimal);
                                            sqlPar1.Size = 10;
                                            sqlPar1.Precision = 0;
                                            sqlPar1.Direction = ParameterDirection.Input;
                                            sqlPar1.Value = p;
                                            cmd.Parameters.Add(sqlPar1);


                                            // Esercizio

                                            SqlParameter sqlPar2 = new SqlParameter("@ESERCIZIO", SqlDbType.Decimal);

                                            sqlPar2.Size = 5;

                                            sqlPar2.Precision = 0;

                                            sqlPar2.Direction = ParameterDirection.Input;


                                            // Esercizio attuale

                                            sqlPar2.Value = DateTime.Now.Year;

                                            cmd.Parameters.Add(sqlPar2);


                                            // Utente

                                            SqlParameter sqlPar3 = new SqlParameter("@UTENTEMODIFICA", SqlDbType.VarChar);

                                            sqlPar3.Size = 20;

                                            sqlPar3.Direction = ParameterDirection.Input;

                                            sqlPar3.Value = "sa";

                                            cmd.Parameters.Add(sqlPar3);


                                            // Quantità totale

                                            SqlParameter sqlPar4 = new SqlParameter("@QTATOTALE", SqlDbType.SmallInt);

                                            sqlPar4.Direction = ParameterDirection.Input;

                                            // Any non-zero TIPO sends 1, zero sends 0.
                                            sqlPar4.Value = (short)item["tipo"] == 0 ? 0 : 1;

                                            cmd.Parameters.Add(sqlPar4);

                                            try
                                            {

                                                // A failure of one promotion is logged and the loop
                                                // moves on to the next row.
                                                cmd.ExecuteNonQuery();
                                            }
                                            catch (SqlException ex)
                                            {
                                                sw.WriteLine(ex.Message);
                                            }
                                        }


                                        if (dSet != null)
                                        {
                                            dSet.Dispose();
                                            dSet = null;
                                        }

                                        if (dAdapter != null)
                                        {
                                            dAdapter.Dispose();
                                            dAdapter = null;
                                        }
                                    }   

                                }
                                catch (SqlException ex)
                                {
                                    sw.WriteLine(ex.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                sw.WriteLine(ex.Message);
                            }

                            // Runs after every outcome above, so each company's connection is
                            // closed before the next one opens.
                            if (cnn1 != null)
                            {
                                if (cnn1.State == ConnectionState.Open)
                                {
                                    cnn1.Close();
                                }
                                cnn1.Dispose();
                            }
                        };
                        eQuery();

                        // Checked after each company, so a stop request waits at most for the
                        // current database to finish.
                        if (mustStop)
                        {
                                break;
                        }

                        
                    }
                }
            }
            catch (Exception ex)
            {
               sw.WriteLine(ex.Message);
              
            }
            finally
            {
                sw.Close();
            }

        }
    }
}
