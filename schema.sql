-- The server's databases: calvanor (the main one, named by the setting CalvanorDb) and nub
-- (TransactionController). Loaded by scripts/start into a new MariaDB.
drop database if exists calvanor;
create database calvanor character set utf8mb4;
drop database if exists nub;
create database nub character set utf8mb4;
use calvanor;

-- The company (GET /company): the first active row.
create table accounts (
  Id int unsigned not null auto_increment primary key,
  Name varchar(60) not null default '',
  Description varchar(120) not null default '',
  AccNo varchar(20) not null default '',
  BrNo varchar(20) not null default '',
  IsActive tinyint(1) not null default 1
);

-- Users that log in by Code and the SHA-256 hex of their password.
create table users (
  Id int unsigned not null auto_increment primary key,
  Code varchar(20) not null unique,
  Pp varchar(64) not null default '',
  Name varchar(60) not null default '',
  Position varchar(60) not null default ''
);

-- A table of records for the record, search, query and mark routes.
create table products (
  Id int unsigned not null auto_increment primary key,
  Code varchar(20) not null default '',
  Name varchar(60) not null default '',
  Parent int unsigned not null default 0,
  Price decimal(12,2) not null default 0,
  ActForm tinyint unsigned not null default 0,
  UserId smallint unsigned not null default 0,
  TimeStamp int unsigned not null default 0,
  Marked int null
);

-- The user-action log (TLib.UserAct): Action 1 new, 2 update, 3 delete.
create table useract (
  Id int unsigned not null auto_increment primary key,
  UserId int unsigned not null,
  UserType tinyint unsigned not null,
  ActForm tinyint unsigned not null,
  Action tinyint unsigned not null,
  Info varchar(255) not null default '',
  Stamp timestamp not null default current_timestamp
);

-- Transactions numbered by TranNo (newtranid, newtranno, tranexist).
create table sales_head (
  Id int unsigned not null auto_increment primary key,
  TranNo varchar(20) not null,
  User varchar(20) not null default '',
  StationId smallint unsigned not null default 0,
  ProductId int unsigned not null default 0
);

-- The last transaction number given out for each kind, user and station.
create table Track_TranNoInfo (
  TranType int not null,
  User varchar(20) not null,
  StationId smallint unsigned not null default 0,
  MaxTranNo int unsigned not null default 0,
  primary key (TranType, User, StationId)
);

-- Program's hooks: shop types, front-end tickets, their items and the operation log.
create table im_pos_type (
  id tinyint unsigned not null primary key,
  c_name varchar(20) not null default '',
  c_desc varchar(60) not null default '',
  confirm_mode tinyint unsigned not null default 0,
  exp_print tinyint unsigned not null default 0
);

create table im_pos_sales (
  id int unsigned not null auto_increment primary key,
  src tinyint unsigned not null default 0 comment 'source type',
  machine_id varchar(20) not null default '',
  status int unsigned not null default 0,
  card_type tinyint unsigned not null default 0,
  carry_scene enum ('0','1') not null default '0' comment 'on account',
  pos_posting_id varchar(20) not null default '' comment 'the carry id',
  image_id varchar(40) not null default '' comment 'the imported row',
  data_type varchar(20) not null default '',
  pos_id varchar(20) not null default '',
  key idx_image (image_id)
);

create table im_pos_sales_item (
  sales_id int unsigned not null primary key,
  src tinyint unsigned not null default 0
);

-- Service-sales items, one row a ticket.
create table im_pos_sales4_item (
  sales_id int unsigned not null primary key,
  src tinyint unsigned not null default 0,
  item_id int unsigned not null default 0,
  card_type int not null default 0,
  amount decimal(12,2) not null default 0,
  item_type smallint unsigned not null default 0,
  times int not null default 0
);

create table im_oplog (
  id int unsigned not null auto_increment primary key,
  c_type tinyint unsigned not null default 0,
  c_cashier varchar(20) not null default '',
  t_time datetime not null,
  c_id int unsigned not null default 0,
  c_mark varchar(20) not null default '',
  c_operation varchar(100) not null default ''
);

delimiter //
-- A ticket is carried (on account) when it has a posting id.
create procedure im_cacl_carry_status(in id int unsigned, in src tinyint unsigned)
begin
  update im_pos_sales s set s.carry_scene = if(s.pos_posting_id = '', '0', '1') where s.id = id and s.src = src;
end//

-- Adds the times and amount of an item to the ticket's service-sales row and sets its item and item type.
create procedure im_cacl_item_times(in sales_id int unsigned, in tran_type tinyint unsigned, in item_id int unsigned,
  in times int, in amount decimal(12,2), in item_type smallint unsigned)
begin
  insert into im_pos_sales4_item (sales_id, src, item_id, times, amount, item_type)
  values (sales_id, tran_type, item_id, times, amount, item_type)
  on duplicate key update im_pos_sales4_item.times = im_pos_sales4_item.times + times,
    im_pos_sales4_item.amount = im_pos_sales4_item.amount + amount,
    im_pos_sales4_item.item_id = item_id, im_pos_sales4_item.item_type = item_type;
end//
delimiter ;

-- Uploaded files (FileData.Save): the file itself is kept in the upload folder under its Id.
create table images (
  Id int unsigned not null auto_increment primary key,
  FileName varchar(255) not null default '',
  Size int unsigned not null default 0
);

-- Who signs a user's forms, in order (savesignatories, getsignatories).
create table signatories (
  UserId int unsigned not null,
  UserType tinyint unsigned not null,
  ActForm tinyint unsigned not null,
  CanSign tinyint unsigned not null,
  Category varchar(60) not null default '',
  Title varchar(60) not null default '',
  Names varchar(120) not null default '',
  TimeStamp int unsigned not null default 0,
  primary key (UserId, UserType, ActForm, CanSign)
);

delimiter //
-- One row a signatory: No, Name, Position, Heading, Width.
create procedure PostGetSignatories(in $UserId int unsigned, in $UserType tinyint unsigned, in $ActForm tinyint unsigned)
begin
  select CanSign, Names, Title, Category, TimeStamp from signatories
  where UserId = $UserId and UserType = $UserType and ActForm = $ActForm order by CanSign;
end//
delimiter ;

-- Options of a school's administrator (AdminController).
create table useracc (
  UserId smallint unsigned not null primary key,
  govt tinyint not null default 0,
  checkprereq tinyint unsigned not null default 0,
  expPayRec smallint unsigned not null default 0
);

create table sekolah (
  UserId smallint unsigned not null primary key,
  Period smallint unsigned not null default 0,
  GrSys tinyint unsigned not null default 0,
  SchedStart tinyint unsigned not null default 0,
  SchedEnd tinyint unsigned not null default 0,
  SchedQtrLong tinyint unsigned not null default 0
);

-- ReportController: item names, shops by branch and item rates by the date (yyyymmdd) they
-- take effect.
create table items (
  code smallint unsigned not null primary key,
  name varchar(60) not null default ''
);

create table shops (
  code varchar(10) not null primary key,
  branch tinyint unsigned not null
);

create table rates (
  code smallint unsigned not null,
  branch tinyint unsigned not null,
  effective int not null,
  cost decimal(12,2) not null default 0,
  rate decimal(12,2) not null default 0,
  primary key (code, branch, effective)
);

-- StockReportController: books, and stock rows of entry 0 (stock in) or 1 to 5 (kinds of sale).
create table books (
  book_id smallint unsigned not null primary key,
  category_name varchar(60) not null default '',
  book_name varchar(120) not null default ''
);

create table stock (
  id int unsigned not null auto_increment primary key,
  book_id smallint unsigned not null,
  station_id tinyint unsigned not null default 0,
  entry tinyint unsigned not null default 0,
  qty int not null default 0,
  date_time datetime not null,
  exported tinyint(1) not null default 0
);

use nub;

-- Enrolments and their payments (TransactionController).
create table enrollment_period (
  id smallint unsigned not null auto_increment primary key,
  level tinyint unsigned not null,
  course smallint unsigned not null,
  student int unsigned not null default 0,
  pin varchar(10) not null default '',
  description varchar(60) not null default '',
  date_start datetime not null,
  date_end datetime not null
);

create table transaction_head (
  id int unsigned not null auto_increment primary key,
  sub int unsigned not null default 0,
  period smallint unsigned not null default 0 comment 'an enrollment_period',
  registration_date int not null default 0,
  level tinyint unsigned not null default 0,
  course int not null default 0,
  fee decimal(12,2) not null default 0,
  discount decimal(12,2) not null default 0,
  scholarship decimal(12,2) not null default 0,
  payment decimal(12,2) not null default 0,
  status tinyint unsigned not null default 0,
  stock_in int unsigned not null default 0,
  stock_out int unsigned not null default 0
);
