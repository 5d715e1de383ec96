-- The ProScore stand-in's sample database (SQLite): the tables and columns that the Publisher's
-- queries name, with one supported women's meet and one unsupported meet. Made-up data.
CREATE TABLE Meets (MeetID INTEGER PRIMARY KEY, Name TEXT, Start_Date TEXT, End_Date TEXT, Def_EventID INTEGER,
  "GUID" TEXT, Facility TEXT, City TEXT, State TEXT, UseAgeDiv INTEGER, ScoreMethod INTEGER);
CREATE TABLE Sessions (MeetID INTEGER, EventID INTEGER, Session TEXT, SDate TEXT, Open_Warmup TEXT);
CREATE TABLE SessAgeGrp (MeetID INTEGER, EventID INTEGER, Session TEXT, Level TEXT, Name TEXT, Use_Dates INTEGER,
  Low_Age INTEGER, High_Age INTEGER, Start_Date TEXT, End_Date TEXT);
CREATE TABLE AgeGrp (MeetID INTEGER, EventID INTEGER, Level TEXT, Name TEXT, Use_Dates INTEGER,
  Low_Age INTEGER, High_Age INTEGER, Start_Date TEXT, End_Date TEXT);
CREATE TABLE AgeDate (MeetID INTEGER, EventID INTEGER, Level TEXT, Age_Date TEXT);
CREATE TABLE Gyms (GymID INTEGER PRIMARY KEY, "Short Name" TEXT, "Official Name" TEXT);
CREATE TABLE Attend (MeetID INTEGER, GymID INTEGER, Short_Name TEXT);
CREATE TABLE Gymnasts (MeetID INTEGER, Num TEXT, Events INTEGER, Session TEXT, Level TEXT, First_Name TEXT,
  Last_Name TEXT, Birthday TEXT, Scratched INTEGER, Gym INTEGER, AA REAL,
  E1Final REAL, E2Final REAL, E3Final REAL, E4Final REAL,
  E1S1 REAL, E1S2 REAL, E1S3 REAL, E1S4 REAL, E1S5 REAL, E1S6 REAL, E1S7 REAL, E2S1 REAL, E2S2 REAL, E2S3 REAL, E2S4 REAL, E2S5 REAL, E2S6 REAL, E2S7 REAL, E3S1 REAL, E3S2 REAL, E3S3 REAL, E3S4 REAL, E3S5 REAL, E3S6 REAL, E3S7 REAL, E4S1 REAL, E4S2 REAL, E4S3 REAL, E4S4 REAL, E4S5 REAL, E4S6 REAL, E4S7 REAL);
CREATE TABLE Host (TieBreak INTEGER);
CREATE TABLE ScoreQueue (DataID INTEGER PRIMARY KEY, MeetID INTEGER, EventID INTEGER, Event INTEGER, Num INTEGER);

INSERT INTO Meets VALUES
  (1, '2026 Winter Classic', '2026-02-20', '2026-02-22', 1, '3f2b8c1e-5d4a-4c6e-9b7f-2a1d0e9c8b7a',
   'Riverside Arena', 'Springfield', 'IL', 1, 0),
  (2, 'Boys Invitational', '2026-03-07', '2026-03-07', 2, '8d7c6b5a-4e3f-4a1b-8c9d-0e1f2a3b4c5d',
   'North Gym', 'Peoria', 'IL', 0, 0);
INSERT INTO Sessions VALUES
  (1, 1, '1', '2026-02-20', '2026-02-20 08:30'), (1, 1, '2', '2026-02-21', '2026-02-21 13:00'),
  (1, 1, 'X', '2026-02-22', NULL), (2, 2, '1', '2026-03-07', '2026-03-07 09:00');
-- Session 1's level 4 is divided by age on the cutoff date; elsewhere the meet's groups apply.
INSERT INTO SessAgeGrp VALUES
  (1, 1, '1', '4', 'Junior', 0, 7, 9, NULL, NULL), (1, 1, '1', '4', 'Senior', 0, 10, 12, NULL, NULL);
INSERT INTO AgeGrp VALUES
  (1, 1, '4', 'All Ages', 0, 5, 18, NULL, NULL),
  (1, 1, '5', 'Child', 1, NULL, NULL, '2015-01-01', '2017-12-31'),
  (1, 1, '5', 'Junior', 1, NULL, NULL, '2012-01-01', '2014-12-31');
INSERT INTO AgeDate VALUES (1, 1, '4', '2026-08-31'), (1, 1, '5', '2026-08-31');
INSERT INTO Gyms VALUES (1, 'Summit', 'Summit Gymnastics Academy'), (2, 'Riverside', 'Riverside Flyers Gymnastics'),
  (3, '', 'Northside Elite Gymnastics');
INSERT INTO Attend VALUES (1, 1, 'Summit Gym');
INSERT INTO Host VALUES (2);
INSERT INTO Gymnasts (MeetID, Num, Events, Session, Level, First_Name, Last_Name, Birthday, Scratched, Gym, AA,
  E1Final, E2Final, E3Final, E4Final, E1S1, E1S2, E2S1, E2S2, E3S1, E3S2, E4S1, E4S2) VALUES
  (1, '101', 1, '1', '4', 'Ava', 'Martin', '2017-05-10', 0, 1, 36.15, 9.1, 8.85, 9.0, 9.2, 9.1, 9.1, 8.8, 8.9, 9.0, 9.0, 9.2, 9.2),
  (1, '102', 1, '1', '4', 'Mia', 'Chen', '2015-03-02', 0, 2, 18.35, 9.3, 9.05, NULL, NULL, 9.3, 9.3, 9.0, 9.1, NULL, NULL, NULL, NULL),
  (1, '103', 1, '1', '4', 'Lily', 'Ortiz', '2016-10-01', 1, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, '104', 1, '1', '4', 'Harper', 'Lee', '2016-09-15', 0, 3, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, '105', 1, '1', '4', 'Ella', 'Scott', '2017-01-01', 0, 2, 8.7, NULL, NULL, 8.7, NULL, NULL, NULL, NULL, NULL, 8.7, 8.7, NULL, NULL),
  (1, '201', 1, '2', '5', 'Zoe', 'Patel', '2016-06-01', 0, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, '202', 1, '2', '5', 'Emma', 'Brooks', '2013-04-20', 0, 3, 8.95, 8.95, NULL, NULL, NULL, 8.9, 9.0, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, '203', 1, '2', '4', 'Chloe', 'Davis', '2014-01-01', 0, 1, 0, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, '204', 1, '2', '5', 'Grace', 'Kim', '2011-02-02', 0, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, '901', 1, 'X', '5', 'Nora', 'Quinn', '2015-07-07', 0, 3, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (2, '11', 2, '1', '5', 'Leo', 'Park', '2014-05-05', 0, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
INSERT INTO ScoreQueue (MeetID, EventID, Event, Num) VALUES
  (1, 1, 1, 101), (1, 1, 2, 101), (1, 1, 3, 101), (1, 1, 4, 101), (1, 1, 1, 102), (1, 1, 2, 102),
  (1, 1, 1, 202), (1, 1, 3, 105);
