-- Stored procedures of the sample-details page (MariaDB 10.11).
-- The SQL Server stand-in calls them positionally, in the order the page adds its parameters:
--   SET @v0=..., ...; CALL sp_x(@v0, ..., @vN); SELECT <the three OUT variables>
-- Every procedure ends with OUT p_ResultId, p_OutParaID, p_OutParaTable. Parameters are named
-- p_* so they do not shadow columns. A parameter that callers send as different kinds of values
-- ("" / "0" / int / DateTime) is VARCHAR and converted inside. Only the flags the page calls
-- exist; several SELECTs come back as several result tables, in order.

DELIMITER //

-- 6: all categories (TestCatID, TestCatNm); 7: scalar, the category's Quantity.
CREATE PROCEDURE sp_tbTestCategory(
  IN p_flag INT, IN p_TestCatId INT, IN p_TestCatNm VARCHAR(100),
  IN p_TestCatDescription VARCHAR(250), IN p_Quantity VARCHAR(20),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 6 THEN
    SELECT TestCatID, TestCatNm FROM tbTestCategory ORDER BY TestCatID;
  ELSEIF p_flag = 7 THEN
    SELECT Quantity FROM tbTestCategory WHERE TestCatID = p_TestCatId;
  END IF;
END//

-- 9: the category's test types (TestTypeID, TestTypeNm).
CREATE PROCEDURE sp_tbTestTypeMaster(
  IN p_flag INT, IN p_TestTypeId INT, IN p_TestCatID INT, IN p_TestTypeNm VARCHAR(100),
  IN p_TestTypeDescription VARCHAR(250), IN p_Observation VARCHAR(250), IN p_Remark VARCHAR(250),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 9 THEN
    SELECT TestTypeID, TestTypeNm FROM tbTestTypeMaster
    WHERE TestCatID = p_TestCatID ORDER BY TestTypeID;
  END IF;
END//

-- 8: the test type's parameters that are not deleted (ParaID, ParaNm).
CREATE PROCEDURE sp_tbTestParaMaster(
  IN p_flag INT, IN p_ParaID VARCHAR(20), IN p_ParaNm VARCHAR(150),
  IN p_ParaNomenclature VARCHAR(150), IN p_ParaDescription VARCHAR(250), IN p_TestTypeID INT,
  IN p_Unit VARCHAR(50), IN p_ParaDataType VARCHAR(50), IN p_SetAsDefault VARCHAR(20),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 8 THEN
    SELECT ParaID, ParaNm FROM tbTestParaMaster
    WHERE TestTypeID = p_TestTypeID AND Deleted = 0 ORDER BY ParaID;
  END IF;
END//

-- 2: all specimens (SpecimenID, SpecimenNm); 7: scalar, the specimen's InputType;
-- 8, 9, 11 (same): for p_InputType, table 0 the specimen parameters (tbSpecimenPara) of that
-- input type (to add), table 1 those of other input types and not of this one (to remove),
-- each (TestCatID, TestTypeID, ParaID, ParaNm). p_SpecimenId and p_TestType are not used there.
CREATE PROCEDURE sp_tbSpecimenMaster(
  IN p_flag INT, IN p_SpecimenId VARCHAR(20), IN p_SpecimenNm VARCHAR(100),
  IN p_SpecimenDesc VARCHAR(250), IN p_TestType INT, IN p_InputType VARCHAR(50),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  DECLARE v_SpecimenID INT DEFAULT CAST(NULLIF(TRIM(p_SpecimenId), '') AS SIGNED);
  IF p_flag = 2 THEN
    SELECT SpecimenID, SpecimenNm FROM tbSpecimenMaster ORDER BY SpecimenNm, SpecimenID;
  ELSEIF p_flag = 7 THEN
    SELECT InputType FROM tbSpecimenMaster WHERE SpecimenID = v_SpecimenID;
  ELSEIF p_flag IN (8, 9, 11) THEN
    SELECT DISTINCT t.TestCatID, p.TestTypeID, p.ParaID, p.ParaNm
    FROM tbSpecimenPara s
    JOIN tbTestParaMaster p ON p.ParaID = s.SpecimenPara AND p.Deleted = 0
    JOIN tbTestTypeMaster t ON t.TestTypeID = p.TestTypeID
    WHERE s.InputType = p_InputType
    ORDER BY t.TestCatID, p.TestTypeID, p.ParaID;
    SELECT DISTINCT t.TestCatID, p.TestTypeID, p.ParaID, p.ParaNm
    FROM tbSpecimenPara s
    JOIN tbTestParaMaster p ON p.ParaID = s.SpecimenPara AND p.Deleted = 0
    JOIN tbTestTypeMaster t ON t.TestTypeID = p.TestTypeID
    WHERE s.InputType <> p_InputType
      AND p.ParaID NOT IN (SELECT SpecimenPara FROM tbSpecimenPara WHERE InputType = p_InputType)
    ORDER BY t.TestCatID, p.TestTypeID, p.ParaID;
  END IF;
END//

-- 3 and 6: the specification's grade codes (GradeCode); 8: scalar, SpecID of the spec named
-- p_SpecNm. p_SpecID arrives as an int or as text (possibly ""); p_SpecNm as text or a DATETIME.
CREATE PROCEDURE sp_tbSpecification(
  IN p_flag INT, IN p_SpecID VARCHAR(20), IN p_SpecNm VARCHAR(150),
  IN p_SpecDescription VARCHAR(250),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  DECLARE v_SpecID INT DEFAULT CAST(NULLIF(TRIM(p_SpecID), '') AS SIGNED);
  IF p_flag IN (3, 6) THEN
    SELECT DISTINCT GradeCode FROM tbGradeMaster WHERE SpecID = v_SpecID ORDER BY GradeCode;
  ELSEIF p_flag = 8 THEN
    SELECT SpecID FROM tbSpecification WHERE SpecNm = p_SpecNm ORDER BY SpecID LIMIT 1;
  END IF;
END//

-- A grade = the rows of one spec + grade code, one per test type; its parameters are those of
-- its test types.
-- 8: for spec + code, table 0 its categories (TestCatID), table 1 its non-deleted parameters
--    (TestCatID, TestTypeID, ParaID); 11: scalar, GradeID for spec + type + code (no row when
--    none); 21: the grade rows for spec + type + code.
CREATE PROCEDURE sp_tbGradeMaster(
  IN p_flag INT, IN p_GradeID VARCHAR(20), IN p_SpecID INT, IN p_TestTypeID INT,
  IN p_GradeCode VARCHAR(50), IN p_GradeDescription VARCHAR(250),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 8 THEN
    SELECT DISTINCT t.TestCatID
    FROM tbGradeMaster g JOIN tbTestTypeMaster t ON t.TestTypeID = g.TestTypeID
    WHERE g.SpecID = p_SpecID AND g.GradeCode = p_GradeCode
    ORDER BY t.TestCatID;
    SELECT DISTINCT t.TestCatID, p.TestTypeID, p.ParaID
    FROM tbGradeMaster g
    JOIN tbTestTypeMaster t ON t.TestTypeID = g.TestTypeID
    JOIN tbTestParaMaster p ON p.TestTypeID = g.TestTypeID AND p.Deleted = 0
    WHERE g.SpecID = p_SpecID AND g.GradeCode = p_GradeCode
    ORDER BY t.TestCatID, p.TestTypeID, p.ParaID;
  ELSEIF p_flag = 11 THEN
    SELECT GradeID FROM tbGradeMaster
    WHERE SpecID = p_SpecID AND TestTypeID = p_TestTypeID AND GradeCode = p_GradeCode
    ORDER BY GradeID LIMIT 1;
  ELSEIF p_flag = 21 THEN
    SELECT GradeID, SpecID, TestTypeID, GradeCode FROM tbGradeMaster
    WHERE SpecID = p_SpecID AND TestTypeID = p_TestTypeID AND GradeCode = p_GradeCode
    ORDER BY GradeID;
  END IF;
END//

-- 20: table 0 the item, one row per category of its stored parameters (its
--     tbSampleTestDetails rows), or one row with NULL TestCatID when it has none: ItemNm,
--     ItemDesc, RegistrationDate, Status, SpecNm, Specification (SpecID, 0 = none), GradeCode
--     (code of its grades), TestID (its tbSampleTest), SpecimenID (NULL when none), TestCatID;
--     table 1 its stored parameters (TestCatID, TestTypeID, ParaID).
-- 18: the item's Status.
-- 4: update the item. p_Grade = GradeIDs joined by commas; p_Specification / p_SpecimenID "0"
--    = none; p_Returnable "1"/"0" ("" keeps the stored value); p_RegistrationDate text
--    "MM-dd-yyyy" or "MM-dd-yy hh:mm". ResultId 0, OutParaID = ItemID, OutParaTable a reason
--    on success; ResultId 1 when there is no such item.
CREATE PROCEDURE sp_tbChallanItem(
  IN p_flag INT, IN p_ItemID INT, IN p_ChallanID VARCHAR(20), IN p_ItemNm VARCHAR(255),
  IN p_ItemDescription VARCHAR(1000), IN p_Qty VARCHAR(20), IN p_Returnable VARCHAR(5),
  IN p_Specification VARCHAR(20), IN p_Grade VARCHAR(500), IN p_Status VARCHAR(50),
  IN p_SpecimenID VARCHAR(20), IN p_RegistrationDate VARCHAR(40),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  DECLARE v_RegDate DATETIME DEFAULT NULL;
  IF p_flag = 20 THEN
    SELECT c.ItemNm, c.ItemDesc, c.RegistrationDate, c.Status, s.SpecNm, c.Specification,
      (SELECT g.GradeCode FROM tbGradeMaster g
        WHERE FIND_IN_SET(g.GradeID, REPLACE(c.Grade, ' ', '')) AND g.SpecID = c.Specification
        ORDER BY g.GradeCode LIMIT 1) AS GradeCode,
      (SELECT MIN(st.TestID) FROM tbSampleTest st WHERE st.ItemID = c.ItemID) AS TestID,
      NULLIF(c.SpecimenID, 0) AS SpecimenID,
      k.TestCatID
    FROM tbChallanItem c
    LEFT JOIN tbSpecification s ON s.SpecID = c.Specification
    LEFT JOIN (SELECT DISTINCT t.TestCatID
               FROM tbSampleTestDetails d JOIN tbTestTypeMaster t ON t.TestTypeID = d.TestTypeID
               WHERE d.ItemID = p_ItemID) k ON TRUE
    WHERE c.ItemID = p_ItemID
    ORDER BY k.TestCatID;
    SELECT DISTINCT t.TestCatID, d.TestTypeID, d.ParaID
    FROM tbSampleTestDetails d JOIN tbTestTypeMaster t ON t.TestTypeID = d.TestTypeID
    WHERE d.ItemID = p_ItemID
    ORDER BY t.TestCatID, d.TestTypeID, d.ParaID;
  ELSEIF p_flag = 18 THEN
    SELECT Status FROM tbChallanItem WHERE ItemID = p_ItemID;
  ELSEIF p_flag = 4 THEN
    SET v_RegDate = IF(p_RegistrationDate LIKE '%:%',
      STR_TO_DATE(p_RegistrationDate, '%m-%d-%y %H:%i'), STR_TO_DATE(p_RegistrationDate, '%m-%d-%Y'));
    IF NOT EXISTS (SELECT 1 FROM tbChallanItem WHERE ItemID = p_ItemID) THEN
      SET p_ResultId = 1, p_OutParaID = '', p_OutParaTable = 'Sample not found';
    ELSE
      UPDATE tbChallanItem SET
        ItemNm = p_ItemNm,
        ItemDesc = p_ItemDescription,
        Returnable = IF(p_Returnable IN ('0', '1'), CAST(p_Returnable AS SIGNED), Returnable),
        Specification = COALESCE(CAST(NULLIF(TRIM(p_Specification), '') AS SIGNED), 0),
        Grade = p_Grade,
        Status = p_Status,
        SpecimenID = NULLIF(CAST(NULLIF(TRIM(p_SpecimenID), '') AS SIGNED), 0),
        RegistrationDate = v_RegDate
      WHERE ItemID = p_ItemID;
      SET p_ResultId = 0, p_OutParaID = CAST(p_ItemID AS CHAR), p_OutParaTable = 'Sample Updated';
    END IF;
  END IF;
END//

-- 3: the item's test: ResultId 1 and OutParaID = TestID when it has one, else ResultId 0.
CREATE PROCEDURE sp_tbSampleTest(
  IN p_flag INT, IN p_TestID INT, IN p_TestedDate VARCHAR(40), IN p_ItemID INT,
  IN p_Result VARCHAR(250), IN p_Remark VARCHAR(250), IN p_Assignedto INT,
  IN p_AssignedDate VARCHAR(40), IN p_Department VARCHAR(20),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  DECLARE v_TestID INT;
  IF p_flag = 3 THEN
    SET v_TestID = (SELECT MIN(TestID) FROM tbSampleTest WHERE ItemID = p_ItemID);
    IF v_TestID IS NULL THEN
      SET p_ResultId = 0, p_OutParaID = '';
    ELSE
      SET p_ResultId = 1, p_OutParaID = CAST(v_TestID AS CHAR);
    END IF;
  END IF;
END//

-- 1: set the type's quantity in the test (insert when missing); 2: rows (Quantity);
-- 3: scalar, the iterations stored for the type's parameters in the test (the save compares it
-- with the new quantity for each parameter, after flag 1 has set it); 4: scalar, the type's
-- quantity; 0 when none.
CREATE PROCEDURE sp_tbSampleTestType(
  IN p_flag INT, IN p_TestID INT, IN p_TestTypeID INT, IN p_Quantity VARCHAR(20),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  DECLARE v_Quantity INT DEFAULT COALESCE(CAST(NULLIF(TRIM(p_Quantity), '') AS SIGNED), 0);
  IF p_flag = 1 THEN
    INSERT INTO tbSampleTestType (TestID, TestTypeID, Quantity)
    VALUES (p_TestID, p_TestTypeID, v_Quantity)
    ON DUPLICATE KEY UPDATE Quantity = VALUES(Quantity);
  ELSEIF p_flag = 2 THEN
    SELECT Quantity FROM tbSampleTestType WHERE TestID = p_TestID AND TestTypeID = p_TestTypeID;
  ELSEIF p_flag = 3 THEN
    SELECT COALESCE(MAX(SampleIterationNo), 0) AS Quantity FROM tbSampleTestDetails
    WHERE TestID = p_TestID AND TestTypeID = p_TestTypeID;
  ELSEIF p_flag = 4 THEN
    SELECT COALESCE((SELECT Quantity FROM tbSampleTestType
                     WHERE TestID = p_TestID AND TestTypeID = p_TestTypeID), 0) AS Quantity;
  END IF;
END//

-- The stored parameters of a sample are keyed by ItemID (the page passes TestID 0 when the
-- sample has no test yet); TestID is written alongside.
-- 1: add the row of that iteration when missing; 9: delete that iteration's row; 21: delete
-- all rows of the parameter; 18: delete the parameter's rows above the type's stored quantity
-- (tbSampleTestType for p_TestID; nothing when none is stored); 22: for p_ItemID, table 0 the
-- categories with stored parameters (TestCatID), table 1 the stored parameters (TestCatID,
-- TestTypeID, ParaID).
CREATE PROCEDURE sp_tbSampleTestDetails(
  IN p_flag INT, IN p_TestID INT, IN p_ItemID INT, IN p_ParaID INT, IN p_TestTypeID INT,
  IN p_SampleIterationNo INT, IN p_Result VARCHAR(250), IN p_Remark VARCHAR(250),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 1 THEN
    INSERT INTO tbSampleTestDetails (TestID, ItemID, ParaID, TestTypeID, SampleIterationNo)
    SELECT p_TestID, p_ItemID, p_ParaID, p_TestTypeID, p_SampleIterationNo FROM DUAL
    WHERE NOT EXISTS (SELECT 1 FROM tbSampleTestDetails
                      WHERE ItemID = p_ItemID AND ParaID = p_ParaID
                        AND TestTypeID = p_TestTypeID AND SampleIterationNo = p_SampleIterationNo);
  ELSEIF p_flag = 9 THEN
    DELETE FROM tbSampleTestDetails
    WHERE ItemID = p_ItemID AND ParaID = p_ParaID AND SampleIterationNo = p_SampleIterationNo;
  ELSEIF p_flag = 21 THEN
    DELETE FROM tbSampleTestDetails WHERE ItemID = p_ItemID AND ParaID = p_ParaID;
  ELSEIF p_flag = 18 THEN
    DELETE FROM tbSampleTestDetails
    WHERE ItemID = p_ItemID AND ParaID = p_ParaID
      AND SampleIterationNo > (SELECT Quantity FROM tbSampleTestType
                               WHERE TestID = p_TestID AND TestTypeID = p_TestTypeID);
  ELSEIF p_flag = 22 THEN
    SELECT DISTINCT t.TestCatID
    FROM tbSampleTestDetails d JOIN tbTestTypeMaster t ON t.TestTypeID = d.TestTypeID
    WHERE d.ItemID = p_ItemID
    ORDER BY t.TestCatID;
    SELECT DISTINCT t.TestCatID, d.TestTypeID, d.ParaID
    FROM tbSampleTestDetails d JOIN tbTestTypeMaster t ON t.TestTypeID = d.TestTypeID
    WHERE d.ItemID = p_ItemID
    ORDER BY t.TestCatID, d.TestTypeID, d.ParaID;
  END IF;
END//

-- 3: the test type's methods in the test (TestMethodID, Remark, Observation).
CREATE PROCEDURE sp_tbTestMethod(
  IN p_flag INT, IN p_TestMethodID VARCHAR(20), IN p_TestID INT, IN p_TestTypeId INT,
  IN p_Remark VARCHAR(500), IN p_UserID VARCHAR(20), IN p_Observation VARCHAR(500),
  IN p_AssignedToRole VARCHAR(20), IN p_TestTypeStatus VARCHAR(50),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 3 THEN
    SELECT TestMethodID, Remark, Observation FROM tbTestMethod
    WHERE TestID = p_TestID AND TestTypeID = p_TestTypeId ORDER BY TestMethodID;
  END IF;
END//

-- 1: insert one audit row; ResultId 0, OutParaID = the new AuditID.
CREATE PROCEDURE sp_tbAuditData(
  IN p_flag INT, IN p_UserID INT, IN p_ActionDate VARCHAR(30), IN p_ActionCategory INT,
  IN p_SampleID INT, IN p_Reason VARCHAR(150), IN p_ActionComment INT, IN p_Status VARCHAR(50),
  OUT p_ResultId INT, OUT p_OutParaID VARCHAR(150), OUT p_OutParaTable VARCHAR(150))
BEGIN
  IF p_flag = 1 THEN
    INSERT INTO tbAuditData (UserID, ActionDate, ActionCategory, SampleID, Reason, ActionComment, Status)
    VALUES (p_UserID, p_ActionDate, p_ActionCategory, p_SampleID, p_Reason, p_ActionComment, p_Status);
    SET p_ResultId = 0, p_OutParaID = CAST(LAST_INSERT_ID() AS CHAR);
  END IF;
END//

DELIMITER ;
