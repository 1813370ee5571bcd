create table tbDataBaseManage (ID int identity(1,1) primary key, SqlFileName nvarchar(255) not null)
