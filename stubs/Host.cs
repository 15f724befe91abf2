// Stand-in for IIS (not available here): a WCF ServiceHost for CdbcService.
using System;
using System.ServiceModel;
using Cdbc.Service;

static class Host
{
    public static ServiceHost Start(string url)
    {
        ServiceHost host = new ServiceHost(typeof(CdbcService));
        host.AddServiceEndpoint(typeof(ICdbcService), new BasicHttpBinding(), url);
        host.Open();
        return host;
    }

    public static void Main(string[] args)
    {
        Start(args[0]);
        Console.WriteLine(args[0]);
        Console.ReadLine();
    }
}
