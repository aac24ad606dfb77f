-- A small source database (catalog gtcadre) with the tables and columns that Form1 reads. It loads
-- into an SQLite file, the stand-in for the Access file, and into MariaDB's gtcadre.
create table tb_cadre (CadreID int, xm varchar(50), classid int, ctype int, zwjb varchar(50), gxl varchar(50), photo longblob, dwid int);
create table tb_department (ID int);
create table tb_cadre_node (CnID int, zwcadreid int, dwid int);
create table tb_cadre_zw (ZwID int, dwid int);
create table tb_family (familyid int, dwid int);
create table tb_kc (id int, dwid int);
create table tb_zj (zjmc varchar(50), level1 varchar(10));
create table tb_xl (xl varchar(50), v varchar(10));
create table tb_general (resCType varchar(2000));
insert into tb_cadre values (1, '张三', 0, 1, '正处', '大学', X'FFD8FF00', 1), (2, '李四', 0, 2, '副处', '研究生', X'0102', 3), (3, '王五', 0, 0, '科员', '大学', NULL, 2);
insert into tb_department values (1), (2), (3);
insert into tb_cadre_node values (1, 1, 1), (2, 2, 3), (3, 3, 2);
insert into tb_cadre_zw values (1, 1), (2, 2), (3, 3);
insert into tb_family values (1, 1), (2, 2), (3, 3);
insert into tb_kc values (1, 1), (2, 2);
insert into tb_zj values ('正处', '0201'), ('副处', '0202');
insert into tb_xl values ('大学', '21'), ('研究生', '11');
insert into tb_general values (replace('干部|后备干部|其他', '|', char(13)));
