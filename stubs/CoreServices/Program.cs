// Stand-in for Melretro Core Services, a server of the same product suite that can't be had here.
// It serves the REST calls the service makes at ConfigurationFacade.CoreServicesBaseUrl
// (MelretroCoreServices, InstanceDAO.AddInstance*ToMelretroCore, NotificationDao.GetUsersFromMelretroCore)
// and keeps what it is given in memory, giving ids to what it creates.
// Run: mono CoreServicesStub.exe [port]    (default 9272; base URL http://127.0.0.1:PORT/MelretroCoreServices)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Melretro.CoreServicesStub
{
    public static class Program
    {
        private const string BasePath = "/MelretroCoreServices/";
        private static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;

        private static readonly List<Application> _applications = new List<Application>();
        private static readonly List<CommonInstance> _instances = new List<CommonInstance>();
        private static readonly List<CommonDatabase> _databases = new List<CommonDatabase>();
        private static readonly List<CommonUser> _users = new List<CommonUser>();
        private static readonly List<ApplicationInstance> _links = new List<ApplicationInstance>();

        /// <summary>An error reply with its HTTP status.</summary>
        private class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string message) : base(message) { Status = status; }
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9272;
            string prefix = string.Format("http://127.0.0.1:{0}{1}", port, BasePath);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Melretro Core Services stand-in listening on {0}", prefix);

            // One request at a time, so the lists need no lock.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Serve(context);
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 200;
            string body;
            try
            {
                body = Handle(request);
            }
            catch (HttpError e)
            {
                status = e.Status;
                body = ToJson(e.Message);
            }
            catch (SerializationException e)
            {
                status = 400;
                body = ToJson(e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                body = ToJson(e.ToString());
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Routes on the verb and the path below the base path, with each number segment read as an
        /// id ("#"): e.g. "GET applications/#/instances".
        /// </summary>
        private static string Handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.Substring(BasePath.Length).Trim('/');
            var ids = new List<int>();
            var parts = path.Split('/').Select(s =>
            {
                int n;
                if (!int.TryParse(s, out n)) return s.ToLowerInvariant();
                ids.Add(n);
                return "#";
            });
            string route = request.HttpMethod.ToUpperInvariant() + " " + string.Join("/", parts);
            var query = request.QueryString;

            switch (route)
            {
                case "GET applications":
                    return ToJson(_applications);
                case "POST applications":
                    return ToJson(AddApplication(Read<CreateApplication>(request)));
                case "GET applications/#/instances":
                    return ToJson(_links.Where(l => l.ApplicationId == ids[0]
                            && (query["ismanaged"] == null || l.IsManaged == bool.Parse(query["ismanaged"]))
                            && (query["isignored"] == null || l.IsIgnored == bool.Parse(query["isignored"])))
                        .Select(l => FindInstance(l.InstanceId)).ToList());
                case "POST applications/#/instances":
                    return ToJson(SetApplicationInstances(ids[0], Read<List<SetApplicationInstanceRequest>>(request)));
                case "GET applications/#/tags":
                    return ToJson(Weigh(_links.Where(l => l.ApplicationId == ids[0]).Select(l => FindInstance(l.InstanceId))));
                case "GET instances":
                    return ToJson(_instances.Where(i => query["name"] == null || NoCase.Equals(i.Name, query["name"])).ToList());
                case "POST instances":
                    return ToJson(Read<List<CreateInstance>>(request).Select(AddInstance).ToList());
                case "GET instances/#/tags":
                    return ToJson(FindInstance(ids[0]).Tags);
                case "PUT instances/#/tags":
                    CommonInstance tagged = FindInstance(ids[0]);
                    tagged.Tags = (Read<List<string>>(request) ?? new List<string>()).Where(t => !string.IsNullOrEmpty(t)).Distinct(NoCase).ToList();
                    return ToJson(tagged.Tags);
                case "GET tags":
                    return ToJson(Weigh(_instances));
                case "POST databases":
                    return ToJson(Read<List<CreateDatabase>>(request).Select(AddDatabase).ToList());
                case "GET users":
                    return ToJson(_users);
                case "POST users":
                    // Not called by the service: the way to put users into the stand-in.
                    var added = Read<List<CommonUser>>(request);
                    foreach (CommonUser u in added)
                    {
                        u.Id = _users.Count + 1;
                        _users.Add(u);
                    }
                    return ToJson(added);
                case "POST products/#/registerinstances":
                    return ToJson(Read<List<ApplicationInstance>>(request).Select(r =>
                    {
                        FindInstance(r.InstanceId);
                        return Link(ids[0], r.InstanceId);
                    }).ToList());
            }
            throw new HttpError(404, "No such resource: " + request.HttpMethod + " " + request.Url.AbsolutePath);
        }

        /// <summary>
        /// An application with the same abbreviation and service base URL is the same application: it
        /// keeps its id and takes the new name and version.
        /// </summary>
        private static Application AddApplication(CreateApplication c)
        {
            if (c == null || string.IsNullOrEmpty(c.Name) || string.IsNullOrEmpty(c.Abbreviation) || string.IsNullOrEmpty(c.ServiceBaseUrl))
                throw new HttpError(400, "Name, Abbreviation and ServiceBaseUrl are required.");

            Application app = _applications.FirstOrDefault(a => NoCase.Equals(a.Abbreviation, c.Abbreviation) && NoCase.Equals(a.ServiceBaseUrl, c.ServiceBaseUrl));
            if (app == null)
            {
                app = new Application { Id = _applications.Count + 1, Abbreviation = c.Abbreviation, ServiceBaseUrl = c.ServiceBaseUrl, UtcRegistered = DateTime.UtcNow };
                _applications.Add(app);
            }
            app.Name = c.Name;
            app.Version = c.Version;
            app.IsActive = true;
            return app;
        }

        /// <summary>Instance names are SQL Server names: a known name (any case) is not added twice.</summary>
        private static CreateInstanceResult AddInstance(CreateInstance c)
        {
            if (c == null || string.IsNullOrEmpty(c.Name))
                throw new HttpError(400, "Name is required.");

            CommonInstance instance = _instances.FirstOrDefault(i => NoCase.Equals(i.Name, c.Name));
            if (instance != null)
                return new CreateInstanceResult { Action = "Existing", Instance = instance };

            instance = new CommonInstance { Id = _instances.Count + 1, Name = c.Name, Details = c };
            _instances.Add(instance);
            return new CreateInstanceResult { Action = "Created", Instance = instance };
        }

        private static CreateDatabaseResult AddDatabase(CreateDatabase c)
        {
            if (c == null || string.IsNullOrEmpty(c.Name))
                throw new HttpError(400, "Name is required.");

            CommonDatabase db = _databases.FirstOrDefault(d => NoCase.Equals(d.Name, c.Name) && NoCase.Equals(d.Owner ?? "", c.Owner ?? ""));
            if (db != null)
                return new CreateDatabaseResult { Action = "Existing", Database = db };

            db = new CommonDatabase { Id = _databases.Count + 1, Name = c.Name, Owner = c.Owner };
            _databases.Add(db);
            return new CreateDatabaseResult { Action = "Created", Database = db };
        }

        private static List<ApplicationInstance> SetApplicationInstances(int appId, List<SetApplicationInstanceRequest> requests)
        {
            var result = new List<ApplicationInstance>();
            foreach (SetApplicationInstanceRequest r in requests ?? new List<SetApplicationInstanceRequest>())
            {
                FindInstance(r.InstanceId);
                ApplicationInstance link = Link(appId, r.InstanceId);
                if (r is SetApplicationInstanceManaged)
                    link.IsManaged = ((SetApplicationInstanceManaged)r).IsManaged;
                if (r is SetApplicationInstanceIgnored)
                    link.IsIgnored = ((SetApplicationInstanceIgnored)r).IsIgnored;
                result.Add(link);
            }
            return result;
        }

        /// <summary>The link of an application (or product) to an instance, made on first use.</summary>
        private static ApplicationInstance Link(int appId, int instanceId)
        {
            ApplicationInstance link = _links.FirstOrDefault(l => l.ApplicationId == appId && l.InstanceId == instanceId);
            if (link == null)
            {
                link = new ApplicationInstance { ApplicationId = appId, InstanceId = instanceId, UtcRegistered = DateTime.UtcNow };
                _links.Add(link);
            }
            return link;
        }

        private static CommonInstance FindInstance(int id)
        {
            CommonInstance instance = _instances.FirstOrDefault(i => i.Id == id);
            if (instance == null)
                throw new HttpError(404, "No instance with id " + id);
            return instance;
        }

        /// <summary>Each tag of the given instances, weighted by how many of them carry it.</summary>
        private static List<WeightedTag> Weigh(IEnumerable<CommonInstance> instances)
        {
            return instances.SelectMany(i => i.Tags).GroupBy(t => t, NoCase).OrderBy(g => g.Key, NoCase)
                .Select(g => new WeightedTag { Name = g.Key, Weight = g.Count() }).ToList();
        }

        private static T Read<T>(HttpListenerRequest request)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new[] { typeof(SetApplicationInstanceManaged), typeof(SetApplicationInstanceIgnored) });
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                if (ms.Length == 0)
                    throw new HttpError(400, "A JSON body is required.");
                ms.Position = 0;
                return (T)serializer.ReadObject(ms);
            }
        }

        private static string ToJson(object o)
        {
            var serializer = new DataContractJsonSerializer(o.GetType());
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, o);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
