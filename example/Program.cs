using System;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms;

// The host's part: open the document, create the plug-in and load it only when its licence is granted.
Application application = new Application();
TBConnection connection = new TBConnection(TBConnection.ConnectionString);
Document document = new Document { ApplicationObject = application, Connection = connection };
Console.WriteLine("Document opened: " + connection.FeatureClasses.Count + " feature classes, " + connection.Topologies.Count + " topologies.");
Autodesk.Map.IM.JobPerimeterLocator.DocumentPlugIn plugIn = new Autodesk.Map.IM.JobPerimeterLocator.DocumentPlugIn { Document = document };
// OnLoad runs only when the licence check passes, so an unlicensed host still opens the document
// but never loads the plug-in.
if (plugIn.LicenseAvailable())
{
	plugIn.OnLoad(application, EventArgs.Empty);
	Console.WriteLine("Job Perimeter Locator loaded.");
}
else
{
	Console.WriteLine("No licence for the Job Perimeter Locator: the plug-in is not loaded.");
}
