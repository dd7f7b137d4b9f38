// Stand-in for the host's data API: the document's connection on MariaDB, its feature classes, SQL commands and transactions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Map.IM.Data.DAL;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Util;
using Autodesk.Map.IM.Events;
using Autodesk.Map.IM.Exception.DbException;
using Autodesk.Map.IM.Graphic;
using MySqlConnector;

namespace Autodesk.Map.IM.Data
{
	public class TBConnection
	{
		public TBConnection(string connectionString)
		{
			Connection = new MySqlConnection(connectionString);
			Connection.Open();
			Sql("SET SESSION sql_mode = 'ORACLE'").ExecuteNonQuery();
			foreach (object[] row in Sql("SELECT id, f_class_name, COALESCE(perimeter_f_class_id, -1) FROM tb_dictionary").ExecuteReader().Rows)
			{
				FeatureClasses.Add(Convert.ToInt64(row[0]), new FeatureClass { Connection = this, ID = Convert.ToInt64(row[0]), Name = (string)row[1], PerimeterFeatureClassID = Convert.ToInt64(row[2]) });
			}
			foreach (object[] row in Sql("SELECT id, type, defining_f_class_id, polygon_f_class_id FROM tb_topology").ExecuteReader().Rows)
			{
				Topology topology = (string)row[1] == "Area" ? new AreaTopology { PolygonClass = FeatureClasses[Convert.ToInt64(row[3])] } : new Topology();
				topology.ID = Convert.ToInt64(row[0]);
				topology.Type = Enum.Parse<TopologyType>((string)row[1]);
				topology.DefiningFeatureClasses = new List<FeatureClass> { FeatureClasses[Convert.ToInt64(row[2])] };
				Topologies.Add(topology);
			}
		}

		public static string ConnectionString => Environment.GetEnvironmentVariable("JPL_CONNECTION") ?? "Server=localhost;Database=jpl;User ID=jpl;Password=jpl";

		internal MySqlConnection Connection { get; }

		internal MySqlTransaction CurrentTransaction { get; set; }

		public event JobEventHandler JobSelected;

		public IPerimeterCalculator PerimeterCalculator { get; private set; }

		public double DefaultSpatialTolerance { get; set; } = 0.0005;

		public JobManager Jobs { get; } = new JobManager();

		public List<Topology> Topologies { get; } = new List<Topology>();

		public Dictionary<long, FeatureClass> FeatureClasses { get; } = new Dictionary<long, FeatureClass>();

		public void SetPerimeterCalculator(IPerimeterCalculator calculator)
		{
			PerimeterCalculator = calculator;
		}

		public void SelectJob(long jobID)
		{
			Jobs.Selected = new Job(this, jobID);
			JobSelected?.Invoke(this, new JobEventArgs(Jobs.Selected));
		}

		public Transaction BeginTransaction()
		{
			return new Transaction(this);
		}

		public SchemaInfo GetSchemaInfo()
		{
			return new SchemaInfo();
		}

		internal Command Sql(string sql, params object[] values)
		{
			Command command = new Command(sql, this);
			for (int i = 0; i < values.Length; i++)
			{
				command.Parameters.Add(new DataParameter("p" + i, DbDataType.eLONG, ParameterDirection.Input) { Value = values[i] });
			}
			return command;
		}
	}

	public class SchemaInfo
	{
		public string GetLazyAttribute(string table, string column)
		{
			return table + "." + column;
		}
	}

	public class FeatureClass
	{
		internal TBConnection Connection { get; set; }

		public long ID { get; internal set; }

		public string Name { get; internal set; }

		public long PerimeterFeatureClassID { get; internal set; }

		public FeatureClass PerimeterFeatureClass => Connection.FeatureClasses.GetValueOrDefault(PerimeterFeatureClassID);
	}

	public class Feature
	{
		public Geometry Geometry { get; set; }
	}

	public class FeatureList : List<Feature>
	{
	}
}

namespace Autodesk.Map.IM.Data.DAL
{
	public class DataParameter
	{
		public DataParameter(string name, DbDataType type, ParameterDirection direction)
		{
			Name = name;
		}

		public string Name { get; }

		public object Value { get; set; }
	}

	public class Command : IDisposable
	{
		private readonly MySqlCommand _command;

		public Command(string sql, TBConnection conn)
		{
			_command = new MySqlCommand(Regex.Replace(sql, @":(\w+)", "@$1"), conn.Connection, conn.CurrentTransaction);
		}

		public List<DataParameter> Parameters { get; } = new List<DataParameter>();

		public DataReader ExecuteReader()
		{
			return Run(command =>
			{
				List<object[]> rows = new List<object[]>();
				using (MySqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						object[] row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
				}
				return new DataReader(rows);
			});
		}

		public int ExecuteNonQuery()
		{
			return Run(command => command.ExecuteNonQuery());
		}

		private T Run<T>(Func<MySqlCommand, T> execute)
		{
			foreach (DataParameter parameter in Parameters)
			{
				_command.Parameters.AddWithValue("@" + parameter.Name, parameter.Value);
			}
			try
			{
				return execute(_command);
			}
			catch (MySqlException e)
			{
				throw new DatabaseException(e.Message, e);
			}
		}

		public void Dispose()
		{
			_command.Dispose();
		}
	}

	public class DataReader : IDisposable
	{
		private int _row = -1;

		internal DataReader(List<object[]> rows)
		{
			Rows = rows;
		}

		internal List<object[]> Rows { get; }

		public bool Read()
		{
			return ++_row < Rows.Count;
		}

		public long GetInt64(int i)
		{
			return Convert.ToInt64(Rows[_row][i]);
		}

		public double GetDouble(int i)
		{
			return Convert.ToDouble(Rows[_row][i]);
		}

		public Geometry GetGeometry(int i)
		{
			return Geometry.FromWkb((byte[])Rows[_row][i]);
		}

		public void Dispose()
		{
		}
	}
}

namespace Autodesk.Map.IM.Data.Util
{
	public class Transaction : IDisposable
	{
		private readonly TBConnection _conn;

		internal Transaction(TBConnection conn)
		{
			_conn = conn;
			conn.CurrentTransaction = conn.Connection.BeginTransaction();
		}

		public void Commit()
		{
			_conn.CurrentTransaction.Commit();
			Dispose();
		}

		public void Rollback()
		{
			_conn.CurrentTransaction.Rollback();
			Dispose();
		}

		public void Dispose()
		{
			_conn.CurrentTransaction?.Dispose();
			_conn.CurrentTransaction = null;
		}
	}
}

namespace Autodesk.Map.IM.Data.Provider
{
	public enum DbDataType
	{
		eLONG,
		eGEOMETRY
	}

	public interface ISqlBuilder
	{
		object GetParameterBindingValue(Geometry geometry, DbDataType type, string attribute);

		string BuildInCondition(string column, DbDataType type, IEnumerable<long> values, string attribute);
	}

	public class Factory : ISqlBuilder
	{
		public static Factory GetInstance(TBConnection conn)
		{
			return new Factory();
		}

		public ISqlBuilder CreateSqlBuilder(TBConnection conn)
		{
			return this;
		}

		public object GetParameterBindingValue(Geometry geometry, DbDataType type, string attribute)
		{
			return geometry.Shape.AsBinary();
		}

		public string BuildInCondition(string column, DbDataType type, IEnumerable<long> values, string attribute)
		{
			return values.Any() ? column + " IN (" + string.Join(", ", values) + ")" : "1 = 0";
		}
	}
}
