/*
 * Runs one import or export from the command line: it builds a resource locator from the
 * application, connector folder and repository, reads the data source and the component XML, picks
 * an instance when a sixth argument names one, and passes them as one project configuration to the
 * importer-exporter. Exit code 2 means too few arguments, 0 success, and 1 any exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.DatabaseVersioning.Library;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.Utilities.Diagnostics.Tracing;

// Runs one operation the way a caller of the library does:
// <Operation> <repository> <application> <connectorDirectory> <component.xml> [instance]
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: <Operation> <repository> <application> <connectorDirectory> <component.xml> [instance]");
    return 2;
}

try
{
    // The operation name is matched ignoring case; an unknown name throws and ends with exit code
    // 1.
    var operation = Enum.Parse<ProjectOperation>(args[0], true);
    var locator = new ResourceLocator(args[2], args[3], new List<string> { args[1] }) { Tracer = new Tracer() };
    DataSourceDefinition dataSource = locator.GetDataSourceDefinition(args[2]);

    Component component;
    using (FileStream stream = File.OpenRead(args[4]))
    {
        component = (Component)new XmlSerializer(typeof(Component)).Deserialize(stream);
    }
    // Single throws when no instance has this name or when more than one has it.
    Instance instance = args.Length > 5 ? component.Instances.Single(i => i.Name == args[5]) : null;

    var configuration = new ProjectConfiguration(operation, dataSource, component, instance, locator);
    new DatabaseImporterExporter(configuration).ExecuteImportExport();
    return 0;
}
catch (Exception ex)
{
    for (Exception e = ex; e != null; e = e.InnerException)
    {
        Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
        foreach (DictionaryEntry entry in e.Data) Console.Error.WriteLine($"  {entry.Key}: {entry.Value}");
        if (e is AggregateException aggregate)
            foreach (Exception inner in aggregate.InnerExceptions) Console.Error.WriteLine($"  - {inner?.GetType().Name}: {inner?.Message}");
    }
    return 1;
}
