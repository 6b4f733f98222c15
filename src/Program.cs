/*
 * Loads appsettings.json, which must exist or Build throws, then reads a connection string and a
 * nested list of client values. It fetches records through Datos and, when that call returns a
 * list, passes the list, the connection string, the configuration and the client values to
 * SaleOrder.AddSaleOrderML.
 */
using Microsoft.Extensions.Configuration;
using ConsoleAppWebHook.Data;
using ConsoleAppWebHook.Models;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("Hello WebHook!");

        var builder = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: false);
        IConfigurationRoot configuration = builder.Build();

        // Value is null when this key is absent, and that null is passed on unchecked.
        string _connectionString = configuration.GetSection("ConnectionString:WebAppDorretixContextConnection").Value;

        var clientesSAP = configuration.GetSection("ClienteSAP:Datos").GetChildren();


        List<List<string>> listClientSAP = new List<List<string>>();
        
        // Each child section becomes one inner list of its child values, in the order GetChildren
        // returns them; a child that is itself a section contributes a null value.
        foreach (var clientSAP in clientesSAP)
        {
            List<string> clientValues = new List<string>();
            foreach (var value in clientSAP.GetChildren())
            {
                clientValues.Add(value.Value);
            }
            listClientSAP.Add(clientValues);
        }


        Datos datos = new Datos();
        List<WebHook>? lstSO = datos.GetSOWebhook(_connectionString);

        // Only a null result is skipped; an empty list is still passed to AddSaleOrderML.
        if (lstSO != null)
        {
            SaleOrder saleOrder = new SaleOrder();
            saleOrder.AddSaleOrderML(lstSO, _connectionString, configuration, listClientSAP);
        }
    }
}
