/*
 * Supplies a seller's marketplace access token and refreshes it through the OAuth token endpoint
 * when the stored one is six hours old or more. GetMLToken reads the stored token through Datos,
 * GetToken performs the refresh_token grant, and SaveToken writes a token pair and the
 * current time back through UpdDatosToken.
 */
using System.Text.Json;
using ConsoleAppWebHook.Models;
using RestSharp;

namespace ConsoleAppWebHook.Data
{
    public class MLTokenData
    {
        public MLTokenData()
        {
        }

        /// <summary>
        /// Compares the current local time with the stored TokenTime. For example, a token stored
        /// at 08:00 is returned unchanged at 13:59 and refreshed at 14:00. On refresh, AccessToken
        /// is replaced and the new token pair is stored with the current time through
        /// SaveToken; a refresh that gives no access token throws.
        /// </summary>
        public Token GetMLToken(string _conexionSQL, string seller)
        {
            Datos datos = new Datos();
            Token tokenInfo = datos.GetDatosToken(_conexionSQL, seller);
            MlToken mlToken = null;
            // Sending TokenTime through ToString and Parse drops fractional seconds, which can
            // move the six-hour boundary by less than a second.
            TimeSpan dateDif = DateTime.Now - DateTime.Parse(tokenInfo.TokenTime.ToString());
            if (dateDif.TotalHours >= 6)
            {
                string grant_type = "refresh_token";
                string client_id = "YOUR_CLIENT_ID";
                string client_secret = "YOUR_CLIENT_SECRET";
                string refresh_token = tokenInfo.RefreshToken;

                mlToken = GetToken(grant_type, client_id, client_secret, refresh_token);
                if (mlToken?.access_token == null)
                    throw new InvalidOperationException("The token of seller " + seller + " could not be refreshed.");
                tokenInfo.AccessToken = mlToken.access_token;
                SaveToken(_conexionSQL, mlToken.access_token, mlToken.refresh_token, seller);
            }

            return tokenInfo;

        }

        /// <summary>
        /// Stamps the token with the current local time, so GetMLToken's six-hour countdown
        /// restarts from this call. It returns false when the database did not take it.
        /// </summary>
        public Boolean SaveToken(string _conexionSQL, string token, string refresh_token, string cuenta)
        {
            Datos datos = new Datos();
            return datos.UpdDatosToken(_conexionSQL, cuenta, DateTime.Now.ToString(), token, refresh_token);
        }

        /// <summary>
        /// Posts a form-encoded refresh_token grant and maps the reply's JSON onto MlToken by
        /// property name. An error reply that still parses gives an MlToken with unset fields. Any
        /// exception, such as null or non-JSON content, makes the method return null.
        /// </summary>
        public MlToken GetToken(string grant_type, string client_id, string client_secret, string refresh_token)
        {
            MlToken tk;

            try
            {
                var client = new RestClient("https://api.mercadolibre.com/oauth/token");
                var request = new RestRequest();
                request.AddHeader("accept", "application/json");
                request.AddHeader("content-type", "application/x-www-form-urlencoded");
                request.AddParameter("grant_type", grant_type, ParameterType.GetOrPost);
                request.AddParameter("client_id", client_id, ParameterType.GetOrPost);
                request.AddParameter("client_secret", client_secret, ParameterType.GetOrPost);
                request.AddParameter("refresh_token", refresh_token, ParameterType.GetOrPost);
                var response = client.ExecutePost(request);

                tk = JsonSerializer.Deserialize<MlToken>(response.Content);
            }
            catch (Exception ex)
            {
                tk = null;
            }

            return tk;

        }
    }
}
