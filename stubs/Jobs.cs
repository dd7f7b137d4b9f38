// Stand-in for the host's job model: jobs, their topics and perimeters, read from and written to the system tables; topologies; job events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Exception;
using Autodesk.Map.IM.Graphic;

namespace Autodesk.Map.IM.Data.Jobs3
{
	public enum PerimeterType
	{
		Default = 1,
		TopologyDefault = 2
	}

	public interface IPerimeterCalculator
	{
		void InsertPerimeter(FeatureList polygonFeature, TBConnection conn);
	}

	public class JobManager
	{
		public Job Selected { get; internal set; }
	}

	public class Job
	{
		private readonly TBConnection _conn;

		internal Job(TBConnection conn, long id)
		{
			_conn = conn;
			ID = id;
		}

		public long ID { get; }

		public JobTopicList JobTopics
		{
			get
			{
				JobTopicList topics = new JobTopicList();
				foreach (object[] row in _conn.Sql("SELECT id, features_editable FROM tb_job_topic WHERE job_id = :p0", ID).ExecuteReader().Rows)
				{
					topics.Add(new JobTopic
					{
						ID = Convert.ToInt64(row[0]),
						CurrentJobState = new JobState { FeaturesEditable = Convert.ToBoolean(row[1]) },
						FeatureClasses = _conn.Sql("SELECT f_class_id FROM tb_job_fclass WHERE job_topic_id = :p0", row[0]).ExecuteReader().Rows
							.Select(fClass => _conn.FeatureClasses[Convert.ToInt64(fClass[0])]).ToList()
					});
				}
				return topics;
			}
		}

		public List<JobPerimeter> GetJobPerimeters()
		{
			return _conn.Sql("SELECT id, perimeter_type, COALESCE(topology_id, -1), COALESCE(f_class_id, -1), geom FROM tb_job_perimeter WHERE job_id = :p0", ID).ExecuteReader().Rows
				.Select(row => new JobPerimeter(_conn, Geometry.FromWkb((byte[])row[4]), (PerimeterType)Convert.ToInt32(row[1]), null, _conn.FeatureClasses.GetValueOrDefault(Convert.ToInt64(row[3])))
				{
					ID = Convert.ToInt64(row[0]),
					TopologyID = Convert.ToInt64(row[2])
				}).ToList();
		}

		public JobPerimeter GetJobPerimeter(PerimeterType type)
		{
			return GetJobPerimeters().FirstOrDefault(perimeter => perimeter.JobPerimeterType.Type == type);
		}
	}

	public class JobState
	{
		public bool FeaturesEditable { get; internal set; }
	}

	public class JobTopic
	{
		public long ID { get; internal set; }

		public JobState CurrentJobState { get; internal set; }

		public List<FeatureClass> FeatureClasses { get; internal set; }
	}

	public class JobTopicList : List<JobTopic>
	{
	}

	public class JobPerimeterType
	{
		public PerimeterType Type { get; internal set; }
	}

	public class JobPerimeter
	{
		private readonly TBConnection _conn;

		public JobPerimeter(TBConnection conn, Geometry geometry, PerimeterType type, Topology topology, FeatureClass featureClass)
		{
			_conn = conn;
			Geometry = geometry;
			JobPerimeterType = new JobPerimeterType { Type = type };
			TopologyID = topology?.ID ?? -1;
			FeatureClass = featureClass;
		}

		public long ID { get; internal set; }

		public Geometry Geometry { get; set; }

		public JobPerimeterType JobPerimeterType { get; }

		public long TopologyID { get; internal set; }

		public FeatureClass FeatureClass { get; }

		public long FeatureClassID => FeatureClass?.ID ?? -1;

		public void Create()
		{
			_conn.Sql("INSERT INTO tb_job_perimeter (job_id, perimeter_type, topology_id, f_class_id, geom) VALUES (:p0, :p1, NULLIF(:p2, -1), NULLIF(:p3, -1), :p4)",
				_conn.Jobs.Selected.ID, (int)JobPerimeterType.Type, TopologyID, FeatureClassID, Geometry.Shape.AsBinary()).ExecuteNonQuery();
		}

		public void Update()
		{
			_conn.Sql("UPDATE tb_job_perimeter SET geom = :p0 WHERE id = :p1", Geometry.Shape.AsBinary(), ID).ExecuteNonQuery();
		}
	}

	public class JobPerimeterCreationException : IndustryModelException
	{
		public JobPerimeterCreationException(Job job, System.Exception inner)
			: base("The perimeters of job " + job.ID + " could not be created: " + inner.Message, inner)
		{
		}
	}
}

namespace Autodesk.Map.IM.Data.Doc.Topologies
{
	public enum TopologyType
	{
		Area,
		Network
	}

	public class Topology
	{
		public long ID { get; internal set; }

		public TopologyType Type { get; internal set; }

		public List<FeatureClass> DefiningFeatureClasses { get; internal set; }
	}

	public class AreaTopology : Topology
	{
		public FeatureClass PolygonClass { get; internal set; }
	}
}

namespace Autodesk.Map.IM.Events
{
	public delegate void JobEventHandler(object sender, JobEventArgs e);

	public class JobEventArgs : EventArgs
	{
		public JobEventArgs(Data.Jobs3.Job job)
		{
			Job = job;
		}

		public Data.Jobs3.Job Job { get; }
	}
}
