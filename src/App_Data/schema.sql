CREATE TABLE System_Company (
    CompanyID int NOT NULL
);

CREATE TABLE System_ParamValue (
    ParamCode varchar(50) NOT NULL,
    ParamIndex varchar(20) NOT NULL,
    ParamValue varchar(1000)
);

CREATE TABLE Wygl_System_SubConnConfig (
    PrecinctShortName varchar(100) NOT NULL,
    ConnString varchar(1000) NOT NULL
);

CREATE TABLE Wygl_Charge_Order (
    OrderNo varchar(50) NOT NULL PRIMARY KEY,
    Status int NOT NULL DEFAULT 0,
    TradeNo varchar(100),
    PayTime datetime,
    PayType varchar(20),
    ReturnStr nvarchar(4000)
);

CREATE TABLE Wygl_Message (
    OrderNo varchar(50) NOT NULL,
    Content nvarchar(1000) NOT NULL,
    CreateTime datetime NOT NULL
);
