-- Tables of the sample-details page (MariaDB 10.11). Loaded into an empty database:
--   cat db/*.sql | mariadb -h127.0.0.1 -P3307 -uroot lims
-- Only the columns that the procedures (2_procedures.sql) and the text queries of
-- src/frmSampleDetails.aspx.cs use.

-- The default database ("lims") gets utf8mb4, so procedure parameters created later take it too.
ALTER DATABASE CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;

CREATE TABLE tbTestCategory (
  TestCatID   INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestCatNm   VARCHAR(100) NOT NULL,
  Quantity    INT NOT NULL DEFAULT 0          -- 1 locks the category's quantity box at 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE tbTestTypeMaster (
  TestTypeID  INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestCatID   INT NOT NULL,
  TestTypeNm  VARCHAR(100) NOT NULL,
  KEY (TestCatID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE tbTestParaMaster (
  ParaID      INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ParaNm      VARCHAR(150) NOT NULL,
  TestTypeID  INT NOT NULL,
  Deleted     TINYINT NOT NULL DEFAULT 0,
  KEY (TestTypeID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- A parameter (SpecimenPara = ParaID) that belongs to a specimen input type.
CREATE TABLE tbSpecimenPara (
  SpecimenParaID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SpecimenPara   INT NOT NULL,
  InputType      VARCHAR(50) NOT NULL,
  KEY (SpecimenPara),
  KEY (InputType)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ParaID depends on DependentOnParaID.
CREATE TABLE tbDependantPara (
  DependantParaID   INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ParaID            INT NOT NULL,
  DependentOnParaID INT NOT NULL,
  KEY (DependentOnParaID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE tbSpecimenMaster (
  SpecimenID  INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SpecimenNm  VARCHAR(100) NOT NULL,
  InputType   VARCHAR(50) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE tbSpecification (
  SpecID      INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SpecNm      VARCHAR(150) NOT NULL,
  KEY (SpecNm)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- A grade: one row per specification, grade code and test type.
CREATE TABLE tbGradeMaster (
  GradeID     INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SpecID      INT NOT NULL,
  TestTypeID  INT NOT NULL,
  GradeCode   VARCHAR(50) NOT NULL,
  KEY (SpecID, GradeCode)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- A received sample. Specification = SpecID (0 = none), Grade = GradeIDs joined by commas
-- ("12,15"), SpecimenID 0 or NULL = none.
CREATE TABLE tbChallanItem (
  ItemID           INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemNm           VARCHAR(255) NOT NULL DEFAULT '',
  ItemDesc         VARCHAR(1000) NULL,
  Returnable       TINYINT NULL,
  RegistrationDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Status           VARCHAR(50) NULL,
  Specification    INT NOT NULL DEFAULT 0,
  Grade            VARCHAR(500) NULL,
  SpecimenID       INT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE tbSampleTest (
  TestID      INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ItemID      INT NOT NULL,
  KEY (ItemID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Quantity (number of iterations) of one test type in a test.
CREATE TABLE tbSampleTestType (
  TestID      INT NOT NULL,
  TestTypeID  INT NOT NULL,
  Quantity    INT NOT NULL DEFAULT 0,
  PRIMARY KEY (TestID, TestTypeID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The stored parameters of a sample: one row per parameter and iteration.
CREATE TABLE tbSampleTestDetails (
  TestDetailID      INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestID            INT NOT NULL,
  ItemID            INT NOT NULL,
  ParaID            INT NOT NULL,
  TestTypeID        INT NOT NULL,
  SampleIterationNo INT NOT NULL,
  KEY (ItemID, ParaID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE tbTestMethod (
  TestMethodID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestID       INT NOT NULL,
  TestTypeID   INT NOT NULL,
  Remark       VARCHAR(500) NULL,
  Observation  VARCHAR(500) NULL,
  KEY (TestID, TestTypeID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ActionDate is text: it arrives as "MM-dd-yy hh:mm" or "dd-MM-yyyy hh:mm:ss".
CREATE TABLE tbAuditData (
  AuditID        INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserID         INT NULL,
  ActionDate     VARCHAR(30) NULL,
  ActionCategory INT NULL,
  SampleID       INT NULL,
  Reason         VARCHAR(150) NULL,
  ActionComment  INT NULL,
  Status         VARCHAR(50) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
