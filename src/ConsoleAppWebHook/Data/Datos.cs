/*
 * Wraps the stored procedures the service runs against SQL Server: reading pending webhook orders,
 * loading and saving a seller's token, updating an order's webhook row, checking whether an order
 * exists, and inserting an order header with its lines and later its self-invoice link. Each
 * method opens its own connection, runs its procedure and closes it, so no state is shared between
 * calls. Errors are caught inside every method: readers return what they had gathered or defaults,
 * and writers return false on an exception.
 */
using System.Data.SqlClient;
using System.Text.Json;
using ConsoleAppWebHook.Models;

using System.Data;

namespace ConsoleAppWebHook.Data
{
    internal class Datos
    {
        /// <summary>
        /// Returns one WebHook per row from SP_MKP_SELECT_SOWEBHOOK, taking column 0 as the order
        /// number and column 1 as the seller. If reading fails part-way, for example when GetString
        /// meets a NULL, the rows read before that point are still returned.
        /// </summary>
        public List<WebHook> GetSOWebhook(string connectionStr)
        {
            List<WebHook> webHooks = new List<WebHook>();
            using (SqlConnection conn = new SqlConnection(connectionStr))
            {
                using (SqlCommand cmd = new SqlCommand("SP_MKP_SELECT_SOWEBHOOK", conn))
                {
                    try
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        conn.Open();

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                var nOrder = new WebHook
                                {
                                    saleOrderML = dr.GetString(0),
                                    sellerML = dr.GetString(1)
                                };
                                webHooks.Add(nOrder);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // The message is evaluated and discarded, so a failure here only leaves
                        // the list shorter or empty.
                        ex.Message.ToString();
                    }

                }
                conn.Close();
            }
            return (webHooks);
        }


        /// <summary>
        /// Loads a seller's stored token from SP_MKP_SELECT_DATOS_TOKEN_WH by column position: user
        /// token, refresh token, token time, access token and alias. If several rows come back, the
        /// last one wins. If none come back or the query fails, the Token is returned with whatever
        /// defaults its constructor sets.
        /// </summary>
        public Token GetDatosToken(string connectionStr, string seller)
        {
            Token token = new Token();
            using (SqlConnection conn = new SqlConnection(connectionStr))
            {
                using (SqlCommand cmd = new SqlCommand("SP_MKP_SELECT_DATOS_TOKEN_WH", conn))
                {
                    try
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@Seller", SqlDbType.VarChar).Value = seller;

                        conn.Open();

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                token.UserToken = dr.GetString(0);
                                token.RefreshToken = dr.GetString(1);
                                token.TokenTime = dr.GetDateTime(2);
                                token.AccessToken = dr.GetString(3);
                                token.Alias = dr.GetString(4);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                    }

                }
                conn.Close();
            }
            return (token);
        }

        /// <summary>
        /// Writes a new access token, its refresh token and its issue time for a seller. tokenTime
        /// arrives as text and is parsed with the current culture, so it must be in a format
        /// DateTime.Parse accepts. SaveToken passes DateTime.Now.ToString(), which parses back
        /// under the same culture. A parse failure is caught with any other error, and the method
        /// returns false.
        /// </summary>
        public Boolean UpdDatosToken(string connectionStr, string seller, string tokenTime, string accessToken, string refreshToken)
        {
            using (SqlConnection conn = new SqlConnection(connectionStr))
            {
                using (SqlCommand cmd = new SqlCommand("SP_MKP_UPDATE_DATOS_TOKEN_WH", conn))
                {
                    try
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@Seller", SqlDbType.VarChar).Value = seller;
                        cmd.Parameters.Add("@TokenTime", SqlDbType.DateTime).Value = DateTime.Parse(tokenTime);
                        cmd.Parameters.Add("@AccessToken", SqlDbType.VarChar).Value = accessToken;
                        cmd.Parameters.Add("@RefreshToken", SqlDbType.VarChar).Value = refreshToken;

                        conn.Open();

                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                        return false;
                    }

                }
                conn.Close();
            }


            return true;
        }

        /// <summary>
        /// Runs SP_MKP_UPDATE_SALE_ORDER_WH for one sale order and, like UpdDatosToken, returns
        /// false when the update failed.
        /// </summary>
        public Boolean UpdWebHookStatus(string connectionStr, string saleOrder)
        {
            using (SqlConnection conn = new SqlConnection(connectionStr))
            {
                using (SqlCommand cmd = new SqlCommand("SP_MKP_UPDATE_SALE_ORDER_WH", conn))
                {
                    try
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@SaleOrder", SqlDbType.VarChar).Value = saleOrder;

                        conn.Open();

                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                        return false;
                    }

                }
                conn.Close();
            }


            return true;
        }

        /// <summary>
        /// Returns the first column of the last row that SP_MKP_SELECT_EXISTS_SO_PACKID yields for
        /// the order number. It returns an empty string when there is no row or the query fails, so
        /// callers test existence by comparing with empty.
        /// </summary>
        public string GetPackId(string connectionStr, string packId)
        {
            string exist = string.Empty;
            using (SqlConnection conn = new SqlConnection(connectionStr))
            {
                using (SqlCommand cmd = new SqlCommand("SP_MKP_SELECT_EXISTS_SO_PACKID", conn))
                {
                    try
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@MkpNumber", SqlDbType.VarChar).Value = packId;

                        conn.Open();

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                exist = dr.GetString(0);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                    }

                }
                conn.Close();
            }


            return (exist);
        }

        /// <summary>
        /// Returns true once SP_MKP_SELECT_EXISTS_SAPNUMBER yields at least one row for the order
        /// number, and it never reads the row values. The try here also wraps the connection, so a
        /// failed open becomes false as well, which looks the same as not found.
        /// </summary>
        public bool GetExistSAPNumber(string connectionStr, string packId)
        {

            bool exist = false;

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand("SP_MKP_SELECT_EXISTS_SAPNUMBER", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@MkpNumber", SqlDbType.VarChar).Value = packId;

                        conn.Open();

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // Each further row sets the same flag again, so only the first pass
                            // changes the result.
                            while (dr.Read())
                            {
                                exist = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                exist = false;
            }


            return (exist);
        }

        /// <summary>
        /// Inserts an order header through SP_MKP_INSERT_SO, then calls SP_MKP_INSERT_SO_DETAIL
        /// once per entry in ItemsDetail. All of these calls share one open connection and one
        /// transaction. If an error occurs after the header is written, nothing stays stored and
        /// the method returns false.
        /// </summary>
        public Boolean AddSaleOrder(string connectionStr, OrderModel orderModel, string sapNumber)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionStr))
                {
                    SqlTransaction transaction;
                    using (SqlCommand cmd = new SqlCommand("SP_MKP_INSERT_SO", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@MkpNumber", SqlDbType.VarChar).Value = orderModel.NoOrden;
                        cmd.Parameters.Add("@OrderDate", SqlDbType.DateTime).Value = orderModel.Fecha;
                        cmd.Parameters.Add("@SapNumber", SqlDbType.VarChar).Value = sapNumber;
                        // MkpId is fixed at 1 for every order written through this method.
                        cmd.Parameters.Add("@MkpId", SqlDbType.Int).Value = 1;
                        cmd.Parameters.Add("@CustomerId", SqlDbType.VarChar).Value = orderModel.CustomerId;
                        cmd.Parameters.Add("@Customer", SqlDbType.VarChar).Value = orderModel.Comprador;
                        cmd.Parameters.Add("@NickName", SqlDbType.VarChar).Value = orderModel.NickName;
                        cmd.Parameters.Add("@CalleNum", SqlDbType.VarChar).Value = orderModel.CalleNum;
                        cmd.Parameters.Add("@Colonia", SqlDbType.VarChar).Value = orderModel.Colonia;
                        cmd.Parameters.Add("@Municipio", SqlDbType.VarChar).Value = orderModel.Municipio;
                        cmd.Parameters.Add("@CodigoPostal", SqlDbType.VarChar).Value = orderModel.CodigoPostal;
                        cmd.Parameters.Add("@Estado", SqlDbType.VarChar).Value = orderModel.Estado;
                        cmd.Parameters.Add("@Pais", SqlDbType.VarChar).Value = orderModel.Pais;
                        cmd.Parameters.Add("@Envio", SqlDbType.VarChar).Value = orderModel.Envio;
                        cmd.Parameters.Add("@EstatusLogistica", SqlDbType.VarChar).Value = orderModel.EstatusLogistica;
                        cmd.Parameters.Add("@Monto", SqlDbType.Float).Value = orderModel.Monto;
                        cmd.Parameters.Add("@Logistica", SqlDbType.VarChar).Value = orderModel.Logistica;
                        cmd.Parameters.Add("@GuiaPdf", SqlDbType.VarChar).Value = orderModel.GuiaPdf;
                        cmd.Parameters.Add("@CuentaAlias", SqlDbType.VarChar).Value = orderModel.Cuenta;
                        cmd.Parameters.Add("@Seller", SqlDbType.VarChar).Value = orderModel.Seller;
                        cmd.Parameters.Add("@Estatus", SqlDbType.VarChar).Value = orderModel.Estatus;
                        cmd.Parameters.Add("@ShippingId", SqlDbType.VarChar).Value = orderModel.ShippingId;

                        conn.Open();
                        transaction = conn.BeginTransaction();
                        cmd.Transaction = transaction;

                        cmd.ExecuteNonQuery();
                    }

                    // The connection opened for the header stays open for these calls. An empty
                    // ItemsDetail writes only the header, and a null one throws after the header
                    // has been inserted, which then is not committed.
                    foreach (Orden Items in orderModel.ItemsDetail)
                    {
                        using (SqlCommand cmdItems = new SqlCommand("SP_MKP_INSERT_SO_DETAIL", conn, transaction))
                        {
                            cmdItems.CommandType = CommandType.StoredProcedure;
                            cmdItems.Parameters.Add("@PackId", SqlDbType.VarChar).Value = Items.PackId;
                            cmdItems.Parameters.Add("@MkpNumber", SqlDbType.VarChar).Value = Items.NoOrden;
                            cmdItems.Parameters.Add("@MkpItemCode", SqlDbType.VarChar).Value = Items.ItemCode;
                            cmdItems.Parameters.Add("@PartNumber", SqlDbType.VarChar).Value = Items.Sku;
                            cmdItems.Parameters.Add("@Quantity", SqlDbType.Float).Value = Items.Cantidad;
                            // ConfirmedQty receives the same value as Quantity.
                            cmdItems.Parameters.Add("@ConfirmedQty", SqlDbType.Float).Value = Items.Cantidad;
                            cmdItems.Parameters.Add("@UnitPrice", SqlDbType.Float).Value = Items.Price;
                            cmdItems.Parameters.Add("@ClaveSat", SqlDbType.VarChar).Value = Items.ClaveSat;
                            cmdItems.Parameters.Add("@Descripcion", SqlDbType.VarChar).Value = Items.Descripcion;
                            cmdItems.Parameters.Add("@CostoVenta", SqlDbType.Float).Value = Items.CostoVenta;
                            cmdItems.Parameters.Add("@CostoEnvio", SqlDbType.Float).Value = Items.CostoEnvio;
                            cmdItems.Parameters.Add("@PaymentId", SqlDbType.VarChar).Value = Items.PaymentId;
                            cmdItems.Parameters.Add("@Brand", SqlDbType.VarChar).Value = Items.Brand;
                            cmdItems.Parameters.Add("@OfficialStore", SqlDbType.VarChar).Value = Items.OfficialStore;
                            cmdItems.Parameters.Add("@PaymentMethod", SqlDbType.VarChar).Value = Items.PaymentMethod;

                            cmdItems.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                    conn.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                return false;
            }
        }

        /// <summary>
        /// Stores the self-invoice URL for an order number. It returns false only when an exception
        /// is raised, so an update that matches no row still returns true.
        /// </summary>
        public bool UpdateSelInvLink(string connectionStr, string packId, string selfInvLink)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand("SP_MKP_UPDATE_SO_SELFINV", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@MkpNumber", SqlDbType.VarChar).Value = packId;
                        cmd.Parameters.Add("@SelfInvUrl", SqlDbType.VarChar).Value = selfInvLink;

                        conn.Open();

                        cmd.ExecuteNonQuery();
                    }

                    conn.Close();

                }

                return true;
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                return false;
            }
        }

    }
}
