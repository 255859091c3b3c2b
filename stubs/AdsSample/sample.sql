-- Sample data for the example: names, matters and their links, two of them invalid.
CREATE TABLE [law1] ([ID] char(10), [FIRST] char(20), [LAST] char(30), [CLASS] char(10), [ATTORNEY] char(5),
  [LABEL1] char(30), [LABEL2] char(30), [LABEL3] char(30), [LABEL4] char(30), [CITY] char(20), [STATE] char(2),
  [ZIP] char(10), [EMAIL] char(50), [U_ID] char(20), [ENTRY] integer);
INSERT INTO [law1] VALUES ('SMITH', 'Ann', 'Smith', 'CL', 'AB', '', '', '', '', 'Springfield', 'IL', '62701', 'ann@example.com', 'N1', 1);
INSERT INTO [law1] VALUES ('JONES', 'Bob', 'Jones', 'CL', 'AB', '', '', '', '', 'Springfield', 'IL', '62701', 'bob@example.com', 'N2', 2);
CREATE TABLE [law3] ([CASENUM] char(10), [MATTER] char(60), [CASECODE] char(10), [ATTORNEY] char(5), [U_ID] char(20), [ENTRY] integer);
INSERT INTO [law3] VALUES ('1001', 'Smith v. Jones', 'LIT', 'AB', 'M1', 1);
INSERT INTO [law3] VALUES ('1002', 'Estate of Jones', 'EST', 'AB', 'M2', 2);
CREATE TABLE [law9] ([ID] char(10), [CASENUM] char(10), [TYPE] char(10), [MATTER] char(30), [LAST] char(30),
  [U_ID] char(20), [U_ID1] char(20), [U_ID3] char(20));
INSERT INTO [law9] VALUES ('SMITH', '1001', 'CLIENT', 'Smith v. Jones', 'Smith, Ann', 'X1', 'N1', 'M1');
INSERT INTO [law9] VALUES ('WRONG', '1001', 'CLIENT', 'Smith v. Jones', 'Smith, Ann', 'X2', 'N1', 'M1');
INSERT INTO [law9] VALUES ('JONES', '9999', 'PARTY', 'Estate of Jones', 'Jones, Bob', 'X3', 'N2', 'M2');
CREATE TABLE [lawusers] ([OPERATOR] char(5), [FIRSTNAME] char(20), [LASTNAME] char(20), [EMAILADDR] char(50), [ADSID] char(60));
INSERT INTO [lawusers] VALUES ('AB', 'Ann', 'Bee', 'ab@example.com', '');
