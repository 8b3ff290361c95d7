create table employee (emp_id nvarchar(20), card_no nvarchar(20), status nvarchar(20), resigned nvarchar(10));
create table employeehr (emp_id nvarchar(20), secID2 nvarchar(20), emp_name nvarchar(50), usecard nvarchar(1), secId nvarchar(20));
