CREATE TABLE Class (
    classID NVARCHAR(50) NOT NULL,
    PRIMARY KEY (classID)
);

CREATE TABLE Student (
    name NVARCHAR(50) NOT NULL,
    number NVARCHAR(50) NOT NULL,
    age INT,
    gender NVARCHAR(50),
    Class_classID NVARCHAR(50) NOT NULL,
    PRIMARY KEY (name, number)
);

CREATE TABLE App_Level (
    App_appID NVARCHAR(50) NOT NULL,
    level_number INT NOT NULL,
    PRIMARY KEY (App_appID, level_number)
);

CREATE TABLE App_Task (
    App_appID NVARCHAR(50) NOT NULL,
    App_Level_level_number INT NOT NULL,
    task INT NOT NULL,
    PRIMARY KEY (App_appID, App_Level_level_number, task)
);

CREATE TABLE Student_scores_App_Level (
    Student_name NVARCHAR(50) NOT NULL,
    Student_number NVARCHAR(50) NOT NULL,
    App_appID NVARCHAR(50) NOT NULL,
    App_Level_level_number INT NOT NULL,
    score_date NVARCHAR(50) NOT NULL,
    level_score INT,
    level_time INT,
    PRIMARY KEY (Student_name, Student_number, App_appID, App_Level_level_number, score_date)
);

CREATE TABLE Student_scores_App_Task (
    Student_name NVARCHAR(50) NOT NULL,
    Student_number NVARCHAR(50) NOT NULL,
    App_appID NVARCHAR(50) NOT NULL,
    App_Level_level_number INT NOT NULL,
    App_Task_task INT NOT NULL,
    Student_scores_App_Level_score_date NVARCHAR(50) NOT NULL,
    task_score INT,
    task_time INT,
    PRIMARY KEY (Student_name, Student_number, App_appID, App_Level_level_number, App_Task_task, Student_scores_App_Level_score_date)
);

INSERT INTO Class (classID) VALUES ('5A');
INSERT INTO App_Level (App_appID, level_number) VALUES ('app1', 1), ('app1', 2);
INSERT INTO App_Task (App_appID, App_Level_level_number, task) VALUES ('app1', 1, 1), ('app1', 1, 2), ('app1', 2, 1), ('app1', 2, 2);
