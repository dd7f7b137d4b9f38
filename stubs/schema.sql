-- Stand-in for the host's system tables: the job tables the plug-in reads, and the feature classes, topologies and features behind the object model.
DROP TABLE IF EXISTS tb_dictionary, tb_topology, tb_feature, tb_job_topic, tb_job_fclass, tb_job_dictionary, tb_job_perimeter;
CREATE TABLE tb_dictionary (id BIGINT PRIMARY KEY, f_class_name VARCHAR(30) NOT NULL, perimeter_f_class_id BIGINT);
CREATE TABLE tb_topology (id BIGINT PRIMARY KEY, type VARCHAR(10) NOT NULL, defining_f_class_id BIGINT NOT NULL, polygon_f_class_id BIGINT);
CREATE TABLE tb_feature (id BIGINT AUTO_INCREMENT PRIMARY KEY, f_class_id BIGINT NOT NULL, geom LONGBLOB NOT NULL);
CREATE TABLE tb_job_topic (id BIGINT PRIMARY KEY, job_id BIGINT NOT NULL, features_editable TINYINT NOT NULL);
CREATE TABLE tb_job_fclass (job_topic_id BIGINT NOT NULL, f_class_id BIGINT NOT NULL);
CREATE TABLE tb_job_dictionary (f_class_id BIGINT NOT NULL, perimeter_f_class_id BIGINT, buffer DOUBLE NOT NULL);
CREATE TABLE tb_job_perimeter (id BIGINT AUTO_INCREMENT PRIMARY KEY, job_id BIGINT NOT NULL, perimeter_type INT NOT NULL, topology_id BIGINT, f_class_id BIGINT, geom LONGBLOB NOT NULL, is_not_buffered TINYINT);
