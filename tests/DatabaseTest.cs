/*
 * Provides the base for the database tests: a schema reset per test instance, a SQL helper on its
 * own connection, and builders for square polygons and for geometries read from WKB. Tests insert
 * their rows with Sql first and call Load afterwards, since TBConnection reads tb_dictionary and
 * tb_topology only in its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms;
using MySqlConnector;
using NetTopologySuite.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.Map.IM.JobPerimeterLocator.Tests
{
	/// <summary>
	/// Gives each test a fresh copy of the host's schema, and loads the plug-in as the host does once its licence is granted.
	/// </summary>
	public abstract class DatabaseTest
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so schema.sql runs before each one; the path
		/// climbs four folders from the build output to reach the stubs folder. All tests share one
		/// database, which is why parallel runs are switched off for the assembly.
		/// </summary>
		protected DatabaseTest()
		{
			Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/schema.sql")));
		}

		protected TBConnection Connection { get; private set; }

		protected DocumentPlugIn PlugIn { get; private set; }

		protected void Load()
		{
			Connection = new TBConnection(TBConnection.ConnectionString);
			// Name lookup from this namespace finds the plug-in's own DocumentPlugIn before the
			// abstract one in Autodesk.Map.IM.Forms. OnLoad is then called without asking
			// LicenseAvailable.
			PlugIn = new DocumentPlugIn { Document = new Document { ApplicationObject = new Application(), Connection = Connection } };
			PlugIn.OnLoad(this, EventArgs.Empty);
		}

		protected static List<object[]> Sql(string sql)
		{
			List<object[]> rows = new List<object[]>();
			// Each call uses a connection of its own, apart from Connection, so seeding and
			// checking never run inside the plug-in's transaction.
			using (MySqlConnection connection = new MySqlConnection(TBConnection.ConnectionString))
			{
				connection.Open();
				using (MySqlDataReader reader = new MySqlCommand(sql, connection).ExecuteReader())
				{
					while (reader.Read())
					{
						object[] row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
				}
			}
			return rows;
		}

		protected static string Square(double x, double y, double size)
		{
			// Invariant formatting keeps the decimal point a dot in any culture; Square(0, 0, 10)
			// gives POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0)), a closed counter-clockwise ring.
			return FormattableString.Invariant($"POLYGON (({x} {y}, {x + size} {y}, {x + size} {y + size}, {x} {y + size}, {x} {y}))");
		}

		protected static NetTopologySuite.Geometries.Geometry Shape(object wkb)
		{
			return new WKBReader().Read((byte[])wkb);
		}
	}
}
