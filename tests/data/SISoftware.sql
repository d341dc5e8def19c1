-- The PIPSpro catalog SISoftware, as a SQLite file of the SQL Server stand-in: the tables and columns SQLServerReader reads.
CREATE TABLE Departments (uDeptID BIGINT, DeptID NVARCHAR(50), DepartmentName NVARCHAR(100), Active BIT);
CREATE TABLE Linacs (uLinacId BIGINT, LinacID NVARCHAR(50), CenterID BIGINT, Active BIT);
CREATE TABLE StereoResults (StereoResultID BIGINT, uLinacID BIGINT, UserID INT, dX FLOAT, dY FLOAT, dZ FLOAT, Gantry1 FLOAT, Couch1 FLOAT, dU1 FLOAT, dV1 FLOAT, Gantry2 FLOAT, Couch2 FLOAT, dU2 FLOAT, dV2 FLOAT, Gantry3 FLOAT, Couch3 FLOAT, dU3 FLOAT, dV3 FLOAT, Gantry4 FLOAT, Couch4 FLOAT, dU4 FLOAT, dV4 FLOAT, Gantry5 FLOAT, Couch5 FLOAT, dU5 FLOAT, dV5 FLOAT, Gantry6 FLOAT, Couch6 FLOAT, dU6 FLOAT, dV6 FLOAT, Gantry7 FLOAT, Couch7 FLOAT, dU7 FLOAT, dV7 FLOAT, Gantry8 FLOAT, Couch8 FLOAT, dU8 FLOAT, dV8 FLOAT, CreatedDate DATETIME, HideOnChart BIT, Active BIT);
CREATE TABLE tbl_RadiationLightField (ID BIGINT, UserID INT, LinacID BIGINT, CreatedDate DATETIME, ImgName NVARCHAR(100), IsAdvanceResult BIT, ES FLOAT, Offset FLOAT, SA FLOAT, MarkerTH FLOAT, PhantomDimenX FLOAT, PhantomDimenY FLOAT, PhantomArea FLOAT, FieldDimenX FLOAT, FieldDimenY FLOAT, FieldArea FLOAT, FieldRotation FLOAT, JawPositionLf FLOAT, JawPositionRt FLOAT, JawPositionTp FLOAT, JawPositionBt FLOAT, RadLightDispX FLOAT, RadLightDispY FLOAT, RadCxDispX FLOAT, RadCxDispY FLOAT, LightFldCxDispX FLOAT, LightFldCxDispY FLOAT, Comment NVARCHAR(200), DoNotChart BIT, Archived BIT);
CREATE TABLE tbl_StarShot (ID BIGINT, UserID INT, LinacID BIGINT, CreatedDate DATETIME, ImgName NVARCHAR(100), ImageType INT, AngleType INT, IsManualCalc BIT, MinRadius FLOAT, CenterOfDisp FLOAT, Archived BIT);
INSERT INTO Departments VALUES (1, 'D1', 'Radiotherapy', 1);
INSERT INTO Departments VALUES (2, 'D2', 'Closed site', 0);
INSERT INTO Linacs VALUES (11, 'Linac 1', 1, 1);
INSERT INTO Linacs VALUES (12, 'Linac 2', 1, 1);
INSERT INTO Linacs VALUES (13, 'Retired linac', 1, 0);
INSERT INTO Linacs VALUES (14, 'Linac elsewhere', 2, 1);
INSERT INTO StereoResults VALUES (501, 11, 1, 0.3, 0.4, 1.2, 0, 0, 0.12, -0.08, 90, 0, 0.05, 0.11, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, '2026-12-09 08:15:00', 0, 1);
INSERT INTO StereoResults VALUES (502, 11, 1, 0.9, 0.9, 0.9, 0, 0, 0.12, -0.08, 90, 0, 0.05, 0.11, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, '2026-12-08 08:15:00', 0, 1);
INSERT INTO StereoResults VALUES (503, 12, 1, 0.5, 0.5, 0.5, 0, 0, 0.12, -0.08, 90, 0, 0.05, 0.11, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, '2026-12-09 08:15:00', 0, 1);
INSERT INTO tbl_RadiationLightField VALUES (601, 1, 11, '2026-12-09 09:00:00', 'rlf_0900.dcm', 1, 1.1, 0.2, 1.3, 0.4, 20.1, 20.2, 406.0, 15.1, 15.2, 228.0, 0.3, 7.5, 7.6, 7.4, 7.7, 0.11, 0.12, 0.21, 0.22, 0.31, 0.32, '', 0, 0);
INSERT INTO tbl_RadiationLightField VALUES (602, 1, 11, '2026-12-09 09:30:00', 'rlf_0930.dcm', 0, 1.1, 0.2, 1.3, 0.4, 20.1, 20.2, 406.0, 15.1, 15.2, 228.0, 0.3, 7.5, 7.6, 7.4, 7.7, 0.11, 0.12, 0.21, 0.22, 0.31, 0.32, 'archived', 0, 1);
INSERT INTO tbl_StarShot VALUES (701, 1, 11, '2026-12-09 10:00:00', 'star_gantry.dcm', 2, 3, 0, 0.45, 0.2, 0);
INSERT INTO tbl_StarShot VALUES (702, 1, 11, '2026-12-09 10:10:00', 'star_couch.dcm', 1, 2, 0, 0.35, 0.1, 0);
