-- Stand-in for the host's own database, the migration's destination, with three project templates
CREATE TABLE gemini_projecttemplates (templateid INT PRIMARY KEY, templatename VARCHAR(100));
CREATE TABLE gemini_projects (projectid INT PRIMARY KEY, projectcode VARCHAR(20), projectname VARCHAR(100), templateid INT);
CREATE TABLE gemini_issues (issueid INT PRIMARY KEY, projectid INT, parentissueid INT, summary VARCHAR(255));
CREATE TABLE gemini_issuehistory (historyid INT PRIMARY KEY, issueid INT, history VARCHAR(4000));
CREATE TABLE gemini_testplans (planid INT PRIMARY KEY, projectid INT, planname VARCHAR(100));
CREATE TABLE gemini_testcases (caseid INT PRIMARY KEY, planid INT, issueid INT);
INSERT INTO gemini_projecttemplates VALUES (1, 'Software development'), (2, 'Help desk'), (3, 'Test management');
