-- NorthWind: the tables, and only the columns, that DalbeNo.Kernel and JaldeFen.Adoxc read or write.
CREATE TABLE sysdata (appname nvarchar(50) NOT NULL, sectionname nvarchar(50) NOT NULL, keyname nvarchar(50) NOT NULL, setting nvarchar(2000), PRIMARY KEY (appname, sectionname, keyname));
CREATE TABLE systableschange (新表格名稱 nvarchar(100), 舊表格名稱 nvarchar(100));
CREATE TABLE sysfieldschange (所屬表格CMenuId nvarchar(50), 舊欄位名稱 nvarchar(100), 新欄位名稱 nvarchar(100));
CREATE TABLE sysqan (編號 int, CMenuID nvarchar(50), 顯示名稱 nvarchar(500), CSViewName nvarchar(500), 代號種類 nvarchar(50), 週期編號 nvarchar(50), 系統或匯入表 nvarchar(1), 代號來源表名稱 nvarchar(100), 樣本表 nvarchar(50), 選單排序 int);
CREATE TABLE sysclece (條件編號 int, 條件名稱 nvarchar(100), 權限 nvarchar(50), 使用者名稱 nvarchar(100));
CREATE TABLE sysclasub (CMenuID nvarchar(50), 次分類代號所屬cmenuid nvarchar(50), 次分類中文名稱 nvarchar(100), 次分類英文名稱 nvarchar(100), 對應欄位名稱 nvarchar(100));
CREATE TABLE sysnmclass (代號 nvarchar(50), 名稱 nvarchar(100), 上層ID nvarchar(50));
CREATE TABLE syssbmclass (所屬ID nvarchar(50), 股票代號 nvarchar(50));
CREATE TABLE sysnmclass1 (代號 nvarchar(50), 名稱 nvarchar(100), 上層ID nvarchar(50));
CREATE TABLE syssbmclass1 (所屬ID nvarchar(50), 股票代號 nvarchar(50));
CREATE TABLE sysindex (條件編號 int, 股票代號 nvarchar(2000));
CREATE TABLE sysdisher (條件編號 int, 哪一面 nvarchar(1));
CREATE TABLE sysindicall (股票代號 nvarchar(50), 上市上櫃 nvarchar(1));
CREATE TABLE sysindicallCombin (股票代號 nvarchar(50), 產業代號 nvarchar(50));
CREATE TABLE sysgleace (代號 nvarchar(50));
CREATE TABLE sysfaticy (所屬ID nvarchar(50), 股票代號 nvarchar(50));
CREATE TABLE UseTableTime (ProID nvarchar(50), FunctionID nvarchar(50), CMenuID nvarchar(50), UserName nvarchar(100));
CREATE TABLE Clients (Program nvarchar(50), UserName nvarchar(100), UseTime datetime, UseLogoutTime datetime);
