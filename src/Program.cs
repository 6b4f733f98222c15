using Microsoft.Extensions.Configuration;
using ConsoleAppWebHook.Data;
using ConsoleAppWebHook.Models;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("Hello WebHook!");

        // The settings file is required, so Build throws when appsettings.json is absent.
        var builder = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: false);
        IConfigurationRoot configuration = builder.Build();

        // Value is null when the key is missing, and that null is passed on unchanged.
        string _connectionString = configuration.GetSection("ConnectionString:WebAppDorretixContextConnection").Value;

        var ClienteSAP = configuration.GetSection("ClienteSAP:Datos").GetChildren();


        List<List<string>> sLstBDs = new List<List<string>>(); 
        
        // Each child of ClienteSAP:Datos adds its own child values in configuration order.
        foreach (var clientSAP in ClienteSAP)
        {
            List<string> sBD = new List<string>();
            foreach (var smSAP in clientSAP.GetChildren())
            {
                sBD.Add(smSAP.Value);
            }
            sLstBDs.Add(sBD);
        }


        Datos datos = new Datos();
        List<WebHook>? lstSO = new List<WebHook>();
        lstSO = datos.GetSOWebhook(_connectionString);

        // Sale orders are created only when the lookup returns a list.
        if (lstSO != null)
        {
            SaleOrder lsOrder = new SaleOrder();
            lsOrder.AddSaleOrderML(lstSO, _connectionString, configuration, sLstBDs);
        }
    }
}
